using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.SydeRio
{
}
