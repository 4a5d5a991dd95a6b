/*
 * Serialises and deserialises objects with a protobuf-net runtime model. The model is built with
 * an explicit contract for Size covering only Height and Width. Deserialisation sets the caller's
 * Serialisation.Deserialising flag for the length of the call and then puts back its earlier
 * value. DocumentLevelDeserialisation is true only while a Document_Silverlight is being read.
 */
using System;
using System.Linq;
using ProtoBuf; // for ProtoContract, ProtoMember
using System.Windows; // for Point etc.
using System.Windows.Media; // for TranslateTransform, and Point et al
using ST;
using ProtoBuf.Meta;
using System.IO;
using System.Xml.Serialization;

namespace DRWPF.SydeRio
{
    public class Deserialiser
    {
        private RuntimeTypeModel _sModel;
        /// <summary>
        /// Reset to false after each deserialisation, so it can be true only during the call.
        /// </summary>
        public bool DocumentLevelDeserialisation = false;


        public Deserialiser()
        {
            _sModel = TypeModel.Create();
            // Default behaviour is switched off, so only the listed Height and Width members are
            // serialised for Size.
            _sModel.Add(typeof(Size), false).Add(new[] { "Height", "Width" });

        }


     

        
        #region Serialise
        /// <summary>
        /// Returns the bytes of a fresh stream; the stream is disposed before returning.
        /// </summary>
        public byte[] SerialiseToArray<T>(T item)
        {
            byte[] b;
            using (var ms = Serialise(item))
            {
                ms.Position = 0; 
                b = ms.ToArray();
            }
            return b;
        }

        /// <summary>
        /// The returned stream is left positioned at its end; callers must rewind it before
        /// reading.
        /// </summary>
        public MemoryStream Serialise<T>(T item)
        {
            MemoryStream m = new MemoryStream();
            Serialise(item, m);
            return m;
        }

        public void Serialise<T>(T item, Stream ms)
        {
            _sModel.Serialize(ms, item);
        }



        #endregion

        public T Deserialise_NoPostSerProcedure<T>(byte[] s, Serialisation serialiser)
        {
            using (var ms = new MemoryStream(s))
            {
                return Deserialise_NoPostSerProcedure<T>(ms, serialiser);
            }
        }
        /// <summary>
        /// The post-serialisation steps are not run here, as the name says; callers must run them.
        /// </summary>
        public T Deserialise_NoPostSerProcedure<T>(Stream s, Serialisation serialiser)
        {
            var b = serialiser.Deserialising;
            serialiser.Deserialising = true;
            DocumentLevelDeserialisation = typeof(T).Equals(typeof(Document_Silverlight));
            var item = ((T)_sModel.Deserialize(s, null, typeof(T)));
            DocumentLevelDeserialisation = false; 
            serialiser.Deserialising = b;
            return item;
        }
    }
}
