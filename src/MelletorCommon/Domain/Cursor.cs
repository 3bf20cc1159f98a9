/*
 * Marks a point in time on a given sweep with a tag and an identifier, and can be serialized both
 * as a data contract and with protobuf-net.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Melletor.Common.Domain
{
    [DataContract]
    [ProtoContract]
    public class Cursor
    {
        public Cursor()
        {
        }

        public Cursor(string tag, double time, int sweepNumber)
        {
            this.CursorID = Guid.NewGuid();
            this.Tag = tag;
            this.Time = time;
            this.SweepNumber = sweepNumber;
        }

        /// <summary>
        /// The sweep defaults to 1 when none is given.
        /// </summary>
        public Cursor(string tag, double time)
        {
            this.CursorID = Guid.NewGuid();
            this.Tag = tag;
            this.Time = time;
            this.SweepNumber = 1;
        }

        /// <summary>
        /// The copy keeps the source's CursorID, unlike the other constructors, which make a fresh
        /// Guid.
        /// </summary>
        public Cursor(Cursor cursor)
        {
            this.CursorID = cursor.CursorID;
            this.Tag = cursor.Tag;
            this.Time = cursor.Time;
            this.SweepNumber = cursor.SweepNumber;
        }

        
        /// <summary>
        /// The protobuf field numbers 1 to 4 identify the members on the wire and must not change.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid CursorID { get; set; }

        [DataMember]
        [ProtoMember(2)]
        public string Tag { get; set; }

        [DataMember]
        [ProtoMember(3)]
        public int SweepNumber { get; set; }

        [DataMember]
        [ProtoMember(4)]
        public double Time { get; set; }

    }
}
