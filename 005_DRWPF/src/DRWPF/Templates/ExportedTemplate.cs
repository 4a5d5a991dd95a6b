using System;
using System.IO;
using System.Runtime.Serialization;

namespace DRWPF.Templates
{
    /// <summary>
    /// A template file as exported for import elsewhere: the template's XML, its author, the names
    /// of its tags and how an import is to treat it. The file is this class as DataContract XML, in a
    /// fixed namespace, so files stay readable wherever the class moves.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DRWPF.Templates")]
    public class ExportedTemplate
    {
        [DataMember]
        public string XML;
        [DataMember]
        public Guid AuthorID;
        /// <summary>
        /// A read-only template keeps its author on import and is stored as not deleteable.
        /// </summary>
        [DataMember]
        public bool ReadOnly;
        [DataMember]
        public bool ForcesOverwriteUponImport;
        [DataMember(Name = "Tags")]
        private string[] tags;

        /// <summary>
        /// The IDs of this database's tags that the file's tag names matched; set by the import,
        /// not read from the file.
        /// </summary>
        public long[] TagIDs_SetInImportOnly;

        /// <summary>
        /// The readable names of the template's tags.
        /// </summary>
        public string[] GetTags()
        {
            return tags;
        }

        /// <summary>
        /// Throws when the file cannot be read or is not a template file.
        /// </summary>
        public static ExportedTemplate Deserialise(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return new DataContractSerializer(typeof(ExportedTemplate)).ReadObject(stream) as ExportedTemplate;
        }
    }
}
