/*
 * Carries a file's path, local path, file and folder IDs, discipline and engfolder; unset strings
 * stay null.
 */
namespace WelleZo
{
    public class InitialFile
    {
        public string filepath { get; set; }

        public int fileID { get; set; }
        public int folderID { get; set; }
        public string localpath { get; set; }
        public string discipline { get; set; }
        public string engfolder { get; set; }
    }
}
