using Melletor.Common.Domain;
using Melletor.IO.Serialization;

namespace Melletor.Infrastructure
{
    public static class ProjectSerializer
    {
        /// <summary>
        /// Reads a project file: protobuf, or the older JSON form.
        /// </summary>
        public static Project Load(string filePath)
        {
            return new Project(new ProjectSerializerProtoBuf().ReadProject(filePath));
        }
    }
}
