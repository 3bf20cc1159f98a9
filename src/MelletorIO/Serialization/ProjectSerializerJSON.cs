/*
 * Reads and writes a ProjectDto as JSON with DataContractJsonSerializer, opening a file stream for
 * each call and closing it when the call ends. Both methods use the same contract type, so a file
 * written here can be read back by ReadProject.
 */
using System.IO;
using System.IO.Compression;

using System.Runtime.Serialization.Json;
using Melletor.IO.DTO;
using Melletor.IO.Interfaces;

namespace Melletor.IO.Serialization
{
    public class ProjectSerializerJSON : ISerializer
    {
        /// <summary>
        /// Throws if the file is missing. The returned value is null when the JSON is not a
        /// ProjectDto.
        /// </summary>
        public ProjectDto ReadProject(string fileName)
        {
            ProjectDto projectDto;

            using (Stream stream = new FileStream(fileName, FileMode.Open))
            {
                DataContractJsonSerializer serializerObj = new DataContractJsonSerializer(typeof(ProjectDto));

                // Only ThreadAbortException is caught here; malformed JSON and other serialization
                // errors pass out to the caller.
                try
                {
                    projectDto = serializerObj.ReadObject(stream) as ProjectDto;                   
                }
                catch (System.Threading.ThreadAbortException)
                {
                    projectDto = null;
                }
            }

            return projectDto;
        }

        public void WriteProject(ProjectDto projectDto, string fileName)
        {
            // FileMode.Create overwrites any existing file.
            using (Stream streamOutput = new FileStream(fileName, FileMode.Create))
            {
                DataContractJsonSerializer serializerObj = new DataContractJsonSerializer(typeof(ProjectDto));
                // Disposing the stream at the end of the using block closes the file once the
                // object is written.
                serializerObj.WriteObject(streamOutput, projectDto);
            }
        }
    }
}
