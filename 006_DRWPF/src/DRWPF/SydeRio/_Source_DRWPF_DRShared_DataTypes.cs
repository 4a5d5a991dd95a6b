/*
 * Declares mutable pair and triple containers marked for protobuf-net serialization, and a holder
 * that implements ISafeActionObject with nothing but its HeldInList slot.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;
using DRWPF.SydeRio;


namespace DRWPF.SydeRio
{
    #region For Loading Samples And Params From DB Independent Sources (Not DynaRes Core Specific - Still needed outside DynaRes Core)

    [ProtoBuf.ProtoContract]
    public class TupleMutable<TItem1, TItem2>
    {
        /// <summary>
        /// The ProtoMember numbers are the field tags in the serialized form, so changing them
        /// stops data already written from being read back into the same fields.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public TItem1 Item1;
        [ProtoBuf.ProtoMember(2)]
        public TItem2 Item2;
        /// <summary>
        /// The empty constructor allows creating an instance with default fields and filling them
        /// in later.
        /// </summary>
        public TupleMutable() { }
        public TupleMutable(TItem1 val1, TItem2 val2)
        {
            Item1 = val1;
            Item2 = val2;
        }
    }

    [ProtoBuf.ProtoContract]
    public class TupleMutable<TItem1, TItem2, TItem3>
    {
        [ProtoBuf.ProtoMember(1)]
        public TItem1 Item1;
        [ProtoBuf.ProtoMember(2)]
        public TItem2 Item2;
        [ProtoBuf.ProtoMember(3)]
        public TItem3 Item3;
        public TupleMutable() { }
        public TupleMutable(TItem1 val1, TItem2 val2, TItem3 val3)
        {
            Item1 = val1;
            Item2 = val2;
            Item3 = val3;
        }
    }
   
    #endregion Tuple TupleMutable

}

namespace DRWPF.ControlLibrary
{
    #region CatNonSpecific_NodeHistoryCalcsItem

    /// <summary>
    /// Its only state is the list reference, which the property reads and writes through the
    /// backing field with no checks.
    /// </summary>
    public class SafeActionObjectDud : ISafeActionObject
    {
        public SafeActionList HeldInList
        {
            get => _heldInList; set => _heldInList = value;
        }
        SafeActionList _heldInList;
    }
    #endregion

}
