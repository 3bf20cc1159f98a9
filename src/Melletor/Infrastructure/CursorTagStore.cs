using System.Collections.Generic;

namespace Melletor.Infrastructure
{
    /// <summary>
    /// The cursor tags as last read from the registry.
    /// </summary>
    public static class CursorTagStore
    {
        public static List<string> Tags { get; private set; } = new List<string>();

        public static void UpdateCursorTags()
        {
            Tags = new RegistryPersister().CursorTags();
        }
    }
}
