namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>
    /// Features that keep their files in a folder of their own under the program data folder.
    /// </summary>
    public enum EFeaurePath
    {
        ClientScript
    }

    /// <summary>
    /// Where the client is installed.
    /// </summary>
    public class InstallDetails
    {
        /// <summary>
        /// The client's program data folder.
        /// </summary>
        public string ProgramDataDir { get; set; }
    }

    /// <summary>
    /// Resolves feature folders.
    /// </summary>
    public static class FolderPath
    {
        /// <summary>
        /// Returns the folder of the feature under the program data folder, named after the
        /// feature, for example "&lt;programDataDir&gt;/ClientScript".
        /// </summary>
        public static string GetFolderPath(EFeaurePath feature, string programDataDir)
        {
            return Path.Combine(programDataDir, feature.ToString());
        }
    }
}
