/*
 * Holds a whole project (sweep layout, signal settings, sample data, cursors, display options and
 * nested overlapped projects) as one object that can be saved and loaded in two formats. The
 * DataMember attributes drive data-contract serialization, and the ProtoMember numbers drive the
 * protobuf-net binary format. After a binary read, InitOnDeserialized must be called to replace
 * missing cursor lists with empty ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Melletor.IO.DTO
{
	[DataContract, ProtoContract]
	public class ProjectDto
	{
		/// <summary>
		/// ProtoMember numbers identify fields inside saved binary files, so an existing number
		/// must not be changed or reused, or older files will load values into the wrong members.
		/// </summary>
		[DataMember, ProtoMember(1)]
		public string Version { get; set; }

		/// <summary>
		/// The serialized key "NumberOfTraces" differs from the property name, so renaming the
		/// property is safe but changing the Name string breaks reading existing files; the same
		/// holds for the other renamed members.
		/// </summary>
		[DataMember(Name = "NumberOfTraces"), ProtoMember(2)]
		public int NumberOfSweeps { get; set; }

		[DataMember(Name = "NumberOfSignalsInTrace"), ProtoMember(3)]
		public int NumberOfSignalsInSweep { get; set; }

		[DataMember(Name = "NumberOfSamplesInTrace"), ProtoMember(4)]
		public int NumberOfSamplesInSweep { get; set; }

		[DataMember, ProtoMember(5)]
		public IList<string> SignalNames { get; set; }

		[DataMember, ProtoMember(6)]
		public List<string> SignalMeasureUnits { get; set; }

		[DataMember, ProtoMember(7)]
		public double SamplingPeriod { get; set; }

		/// <summary>
		/// A public field rather than a property, still serialized through its attributes; tag
		/// numbers skip from 8 to 10 here.
		/// </summary>
		[DataMember(Name = "TraceStartTimes"), ProtoMember(8)]
		public IList<double> SweepStartTimes;

		[DataMember, ProtoMember(10)]
		public List<bool?> SignalVisibilityInfo { get; set; }

		[DataMember, ProtoMember(11)]
		public List<bool?> SignalLPFInfo { get; set; }

		[DataMember, ProtoMember(12)]
		public List<int> SignalChannelInfo { get; set; }

		[DataMember, ProtoMember(13)]
		public List<double> Time { get; set; }

		[DataMember, ProtoMember(14)]
		public List<double> SignalValues { get; set; }

		[DataMember, ProtoMember(15)]
		public double? PWTreshold { get; set; }

		[DataMember, ProtoMember(16)]
		public int? FilterWindowLength { get; set; }

		[DataMember, ProtoMember(17)]
		public double InputSignalOffset { get; set; }

		[DataMember(Name = "TraceOffset"), ProtoMember(18)]
		public double SweepOffset { get; set; }

		[DataMember, ProtoMember(19)]
		public int NumberOfWells { get; set; }

		[DataMember, ProtoMember(20)]
		public string AcqSettings { get; set; }

		[DataMember, ProtoMember(21)]
		public string Metadata { get; set; }

		[DataMember, ProtoMember(22)]
		public bool AreArtifactsRemoved { get; set; }

		[DataMember, ProtoMember(23)]
		public List<string> CursorTags { get; set; }

		[DataMember, ProtoMember(24)]
		public List<double> CursorTimes { get; set; }

		[DataMember, ProtoMember(25)]
		public List<int> CursorSweeps { get; set; }

		[DataMember, ProtoMember(26)]
		public string ProjectColor { get; set; }

		[DataMember, ProtoMember(27)]
		public int OverlapOffset { get; set; }

		[DataMember, ProtoMember(28)]
		public double? ScalingFactor { get; set; }

		[DataMember, ProtoMember(29)]
		public string Name { get; set; }

		[DataMember, ProtoMember(30)]
		public bool IsHidden { get; set; }

		/// <summary>
		/// Nests full ProjectDto instances, so a saved project can contain further projects at any
		/// depth.
		/// </summary>
		[DataMember, ProtoMember(31)]
		public List<ProjectDto> OverlappedProjects { get; set; }

		/// <summary>
		/// Runs after binary deserialization. Afterwards the three cursor lists are never null,
		/// though they may be empty, in this DTO and in its overlapped projects' DTOs. Other lists
		/// can still be null.
		/// </summary>
		public void InitOnDeserialized()
		{
			// Children are initialized first; a null OverlappedProjects is skipped by the
			// null-conditional call.
			this.OverlappedProjects?.ForEach(dto => dto.InitOnDeserialized());

			if (this.CursorTags == null)
			{
				this.CursorTags = new List<string>();
			}

			if (this.CursorTimes == null)
			{
				this.CursorTimes = new List<double>();
			}

			if (this.CursorSweeps == null)
			{
				this.CursorSweeps = new List<int>();
			}
		}
	}
}
