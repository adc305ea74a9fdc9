// Stand-in support: the one folder in which the storage and secure store stand-ins keep their files.
// The environment variable SAP_STORAGE_FOLDER chooses it (read at each use); by default a folder
// under the system's temp folder.
using System;
using System.IO;

namespace Stubs
{
    public static class StorageRoot
    {
        public const string Variable = "SAP_STORAGE_FOLDER";

        public static string Path
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Variable);
                if (string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sap-stubs-storage");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
