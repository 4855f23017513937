// Stand-in for the install SDK's core objects: only the members the tool reads.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Sage.Install.SparrowSDK.CoreObjects
{
    public class Patch
    {
        public List<Product> Products = new List<Product>();

        // Throws when the file is not a manifest.
        public static Patch LoadXML(string sPath)
        {
            using (FileStream fs = File.OpenRead(sPath))
            {
                return (Patch)new XmlSerializer(typeof(Patch)).Deserialize(fs);
            }
        }
    }

    public class Product
    {
        public string Name;
        public List<PatchFile> Files = new List<PatchFile>();
    }

    public class PatchFile
    {
        public string TargetFile;
    }
}
