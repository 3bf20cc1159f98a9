/*
 * Reads and writes a ProjectDto by file name.
 */
using Melletor.IO.DTO;

namespace Melletor.IO.Interfaces
{
	public interface ISerializer
	{
		ProjectDto ReadProject(string fileName);

		void WriteProject(ProjectDto project, string fileName);
	}
}
