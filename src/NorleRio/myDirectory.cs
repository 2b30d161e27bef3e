using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace NorleRio
{
    /// <summary>
    /// Wrappers over System.IO.Directory that swallow every exception, so callers get false, null
    /// or an empty array instead of an error and must check the result.
    /// </summary>
    public static class myDirectory
    {
        public static bool Exists(string DirectoryName)
        {
            bool returnValue = false;
            try
            {
                returnValue = Directory.Exists(DirectoryName);
            }
            catch
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Directory.Delete without the recursive flag only removes an empty directory; a non-empty
        /// or missing one is left as is with no error.
        /// </summary>
        public static void Delete(string DirectoryName)
        {
            try
            {
                Directory.Delete(DirectoryName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A safe directory listing, if the directory is non existent just return a 
        /// zero length array.  We erro on the side of "can't have", but we also 
        /// return the empty list in the event of non-security, but of the unknown.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string[] GetFiles(string path)
        {
            // Starting with an empty array means any failure, including a missing or unreadable
            // path, returns zero files rather than null.
            string[] returnValue = new string[0];
            try
            {
                returnValue = Directory.GetFiles(path);
            }
            catch
            {
            }
            return returnValue;
        }

        /// <summary>
        /// A safe directory search, if the directory is non existent just return a 
        /// zero length array.  We erro on the side of "can't have", but we also 
        /// return the empty list in the event of non-security, but of the unknown.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string[] GetFiles(string path, string searchPattern)
        {
            string[] returnValue = new string[0];
            try
            {
                returnValue = Directory.GetFiles(path, searchPattern);
            }
            catch
            {
            }
            return returnValue;
        }

        public static DirectoryInfo Create(string DirectoryName)
        {
            // Stays null when creation fails, so a null result is the only sign of failure.
            DirectoryInfo returnValue = null;
            try
            {
                returnValue = Directory.CreateDirectory(DirectoryName);
            }
            catch
            {
            }
            return returnValue;
        }

        public static DirectoryInfo Create(string DirectoryName, DirectorySecurity di)
        {
            DirectoryInfo returnValue = null;
            try
            {
                returnValue = Directory.CreateDirectory(DirectoryName, di);
            }
            catch
            {
            }
            return returnValue;
        }

        public static DirectoryInfo CreateDirectory(string DirectoryName, DirectorySecurity di)
        {
            return Create(DirectoryName, di);
        }

        public static DirectoryInfo CreateDirectory(string DirectoryName)
        {
            return Create(DirectoryName);
        }

        private static DirectorySecurity addASPNet(DirectorySecurity ds)
        {
            // Modify lets the group read, write and delete but not change permissions or take
            // ownership.
            FileSystemRights asp_net_permissions =
                FileSystemRights.Modify;
            try
            {
                // The inherit flags make the rule apply to every file and subdirectory created
                // below this one. If the group name does not resolve, the rule is skipped and the
                // security object is returned unchanged.
                ds.AddAccessRule(
                        new FileSystemAccessRule(
                                "IIS_WPG",
                                asp_net_permissions,
                                InheritanceFlags.ContainerInherit |
                                    InheritanceFlags.ObjectInherit,
                                PropagationFlags.None,
                                AccessControlType.Allow
                            )
                    );
            }
            catch
            {
            }
            return ds;
        }

        public static void addASPNet(string DirectoryName)
        {
            // This call sits outside the try, so a missing or unreadable directory throws out of
            // this method to the caller.
            DirectorySecurity ds = Directory.GetAccessControl(DirectoryName);
            ds = addASPNet(ds);
            try
            {
                Directory.SetAccessControl(DirectoryName, ds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a directory with permissions so that the asp.net attendent can write
        /// to it with out problems.
        /// </summary>
        /// <param name="DirectoryName"></param>
        public static DirectoryInfo MakeWriteableDir(string DirectoryName)
        {
            DirectoryInfo returnValue = null;
            try
            {
                // A new directory gets its rules at creation, while an existing one keeps its own
                // rules and only gains the group rule added to them.
                if (!Exists(DirectoryName))
                {
                    DirectorySecurity ds = new
                                    DirectorySecurity();
                    try
                    {
                        ds.AddAccessRule(
                            new FileSystemAccessRule(
                                    "Administrators",
                                    FileSystemRights.FullControl,
                                    InheritanceFlags.ContainerInherit |
                                        InheritanceFlags.ObjectInherit,
                                    PropagationFlags.None,
                                    AccessControlType.Allow
                                )
                            );
                    }
                    catch
                    {
                    }
                    // Administrators full control plus the group rule form the whole access list
                    // here, so the creating account has no rule of its own.
                    returnValue = CreateDirectory(DirectoryName, addASPNet(ds));
                }
                else
                {
                    // Any exception from reading the existing access list is caught by the outer
                    // try and gives a null result.
                    addASPNet(DirectoryName);
                    returnValue = new DirectoryInfo(DirectoryName);
                }
            }
            catch
            {
            }
            return returnValue;
        }


    }
}
