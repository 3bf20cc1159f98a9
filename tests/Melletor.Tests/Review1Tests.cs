using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.IO.Serialization;
using Xunit;

namespace Melletor.Tests
{
	[Collection("ProjectHelper")]
	public class Review1Tests
	{
		[Fact]
		public void MergedProjectsWithoutCursors_SavedAsPhsw_Reopen()
		{
			// Merge projects, save the merged project as .phsw, open it again: protobuf leaves the
			// members' empty cursor lists null.
			Project Bare(string name) { var p = Make.Project(name); foreach (var c in p.GetAllCursors().ToList()) p.RemoveCursor(c); return p; }
			var merged = new Project(new List<Project> { Bare("a"), Bare("b") }) { Name = "Merged project" };
			ProjectHelper.Initialize(merged);
			var dir = Directory.CreateTempSubdirectory("review1").FullName;
			var file = Path.Combine(dir, "m.phsw");
			new ProjectSerializerProtoBuf().WriteProject(merged.CreateDto(), file);

			var back = new Project(new ProjectSerializerProtoBuf().ReadProject(file));
			Directory.Delete(dir, true);
			Assert.Equal(new[] { "a", "b" }, back.GetOverlappedProjects().Select(o => o.Name));
		}
	}
}
