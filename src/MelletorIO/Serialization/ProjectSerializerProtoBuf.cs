using System;
using System.IO;
using System.Threading;
using Melletor.IO.DTO;
using Melletor.IO.Interfaces;
using ProtoBuf;

namespace Melletor.IO.Serialization
{
	/// <summary>
	/// Reads and writes projects in the protobuf-net binary format. Older text project files are
	/// read through the JSON serializer.
	/// </summary>
	public class ProjectSerializerProtoBuf : ISerializer
	{
		public ProjectDto ReadProject(string fileName)
		{
			// When the binary read returns null, the file is read again as a JSON project.
			ProjectDto result = ReadProjectProtobuf(fileName);
			if (result != null)
			{
				return result;
			}
			else
			{
				return new ProjectSerializerJSON().ReadProject(fileName);
			}
        }

		public ProjectDto ReadProjectProtobuf(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open))
			{
				// A text (JSON) project starts with '{', never a valid first byte of this format;
				// null hands it on to the JSON reader.
				if (stream.ReadByte() == '{')
					return null;
				stream.Position = 0;

				ProjectDto newProject;
				try
				{
					newProject = Serializer.Deserialize<ProjectDto>(stream);
					// protobuf-net leaves absent repeated fields null, so this sets empty cursor
					// lists before the project is used.
					newProject.InitOnDeserialized();
				}
				catch (ThreadAbortException)
				{
					// Turns a thread abort during loading into an ordinary exception with a fixed
					// message.
					throw new Exception("Project loading aborted.");
				}
				catch (ProtoException)
				{
					// Not this format (a text project that starts with a space or line break, for
					// one): null hands it on to the JSON reader.
					return null;
				}
				catch (Exception e)
				{
					throw new Exception("File read error: " + e.Message);
				}
				return newProject;
			}
		}

		public void WriteProject(ProjectDto projectDto, string fileName)
		{
			try
			{
				// An existing file is truncated first so no bytes from a longer earlier save stay
				// after the new data.
				if (File.Exists(fileName))
				{
					using (FileStream fs = new FileStream(fileName, FileMode.Truncate))
					{
						Serializer.Serialize(fs, projectDto);
					}
				}
				else
				{
					using (FileStream fs = new FileStream(fileName, FileMode.Create))
					{
						Serializer.Serialize(fs, projectDto);
					}
				}
			}
			catch (Exception)
			{
				throw new Exception("Failed to serialize the project.");
			}
		}
	}
}
