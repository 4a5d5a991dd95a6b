/*
 * Serialises objects to streams or byte arrays with a protobuf-net RuntimeTypeModel, and reads
 * them back. While reading, it marks the shared Serialisation object as deserialising, then
 * restores its earlier state.
 */
using DRWPF.ControlLibrary;
using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.IO;
using System.Windows;

namespace DRWPF.SydeRio
{
    public class Deserialiser
    {
        private RuntimeTypeModel _sModel;

        public Deserialiser()
        {

            _sModel = TypeModel.Create();
            // System.Windows.Size has no protobuf attributes, so its Height and Width members are
            // registered by hand, without default behaviour.
            _sModel.Add(typeof(Size), false)
                .Add("Height", "Width");
        }

        public byte[] SerialiseToArray<T>(T item)
        {
            byte[] data;
            using (MemoryStream ms = Serialise(item))
            {
                ms.Position = 0;
                data = ms.ToArray();
            }
            return data;
        }

        /// <summary>
        /// The returned stream is left positioned at its end, so a caller must reset Position
        /// before reading it.
        /// </summary>
        public MemoryStream Serialise<T>(T item)
        {
            MemoryStream ms = new MemoryStream();
            Serialise(item, ms);
            return ms;
        }

        public void Serialise<T>(T item, Stream ms)
        {
            _sModel.Serialize(ms, item);
        }

        public T Deserialise_NoPostSerProcedure<T>(byte[] s, Serialisation serialiser)
        {
            T r;
            using (MemoryStream ms = new MemoryStream(s))
            {
                r = Deserialise_NoPostSerProcedure<T>(ms, serialiser);
            }
            return r;
        }

        /// <summary>
        /// True only while a Document_Silverlight root is being read, so code run during
        /// deserialisation can tell document loads from partial ones.
        /// </summary>
        public bool DocumentLevelDeserialisation;

        public T Deserialise_NoPostSerProcedure<T>(Stream s, Serialisation serialiser)
        {
            // The previous flag is saved and put back, so a nested call does not end an outer
            // deserialisation early. DocumentLevelDeserialisation, by contrast, is reset to false.
            bool isDeSerialising = serialiser.Deserialising;
            serialiser.Deserialising = true;
            DocumentLevelDeserialisation = typeof(T).Equals(typeof(Document_Silverlight));
            T item = (T)_sModel.Deserialize(s, null, typeof(T));
            DocumentLevelDeserialisation = false;
            serialiser.Deserialising = isDeSerialising;
            return item;
        }
    }
}
