// Stand-in for the file-association asset: the system hands the program each file it opens with it.
// Activate is the host side's, standing for the system.
using System;
using FenriRio.UniversalFileAssociation.Data;

namespace FenriRio.UniversalFileAssociation.Data
{
    public class FileInformation
    {
        public string Path { get; set; }
    }
}

namespace FenriRio.UniversalFileAssociation
{
    public class FileAssociationManager
    {
        public static FileAssociationManager Instance { get; } = new FileAssociationManager();
        public event Action<FileInformation> FileActivated;
        public void Activate(string path) => FileActivated?.Invoke(new FileInformation { Path = path });
    }
}
