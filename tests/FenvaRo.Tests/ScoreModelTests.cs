using System;
using System.IO;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The project file through the program's Session, Serialisation and IOManager. The model's
    /// classes (Bar, MusObj, the safe-action helper, the drawing parameters) hold WPF types that
    /// Mono cannot load, so reading a document back, editing and undoing are not run here; the
    /// file's version rules, which are checked before any of them, are.
    /// </summary>
    public class ScoreModelTests
    {
        static Document_Silverlight Read(Session sess, byte[] file, out string failedMessage)
        {
            return IOManager.OpenProject_FromFile(sess, file, "x", null, out failedMessage);
        }

        static byte[] WithVersion(int version, byte[] body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(version);
            w.Write(body);
            return ms.ToArray();
        }

        [Fact]
        public void ProjectFile_NewerVersionIsRefused_AndAnUnreadableOneFails()
        {
            var sess = new Session(true);
            string failed;

            Assert.Null(Read(sess, WithVersion(Serialisation.ProjectFileVersion + 1, new byte[8]), out failed));
            Assert.Equal(Messages.ReadFile_FileVersionIsNewerThanReadable, failed);

            Assert.Null(Read(sess, WithVersion(0, new byte[8]), out failed));
            Assert.Equal(Messages.ReadFile_Failed, failed);

            Assert.Null(Read(sess, WithVersion(Serialisation.ProjectFileVersion, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }), out failed));
            Assert.Equal(Messages.ReadFile_Failed, failed);
        }
    }
}
