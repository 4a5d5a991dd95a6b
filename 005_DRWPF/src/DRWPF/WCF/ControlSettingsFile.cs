using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using DRWPF.SydeRio;
using DRWPF.Templates;
using DRWPF.ControlLibrary;
using ProtoBuf;
using ST.ControlLibrary;
using ST.Web;


namespace DRWPF.WCF
{
    /// <summary>
    /// Written to the settings file in the LocalAppData folder.
    /// </summary>
    [ProtoContract]
    public class ControlSettingsFile : IDeepCloneable
    {
        /// <summary>
        /// These ProtoMember numbers identify fields in saved settings files, so changing one stops
        /// existing files from reading that value back.
        /// </summary>
        /// <summary>
        /// Protobuf starts from the defaults and fills in what the file holds.
        /// </summary>
        public ControlSettingsFile() : this(null)
        {
        }

        /// <summary>
        /// A copy of the given settings, or the defaults (nothing remembered, transitions on, one
        /// tuplet of guides) when null.
        /// </summary>
        public ControlSettingsFile(ControlSettingsFile copyFromOrNull)
        {
            DoWithoutAsking_YesNo = new Dictionary<ushort, YesNoWindowResponse>();
            DoWithoutAsking_Confirm = new Dictionary<ushort, bool>();
            YesNoMessageBox_OptionalExtraCheckboxDef = new Dictionary<ushort, bool>();
            SimpleOptions_PRIVATE = new Dictionary<ushort, bool>();
            AddMissingMessageKeys();
            ShowGuides = default_performance_alwaysShowAllGuides;
            performance_useTransitions = default_performance_useTransitions;
            if (copyFromOrNull != null)
            {
                var copy = (ControlSettingsFile)copyFromOrNull.DeepClone();
                DoWithoutAsking_YesNo = copy.DoWithoutAsking_YesNo;
                DoWithoutAsking_Confirm = copy.DoWithoutAsking_Confirm;
                YesNoMessageBox_OptionalExtraCheckboxDef = copy.YesNoMessageBox_OptionalExtraCheckboxDef;
                SimpleOptions_PRIVATE = copy.SimpleOptions_PRIVATE;
                _useLowCPUOptions = copy._useLowCPUOptions;
                ShowGuides = copy.ShowGuides;
                performance_useTransitions = copy.performance_useTransitions;
                AllowGuidesOnSameLineAsNoteheads = copy.AllowGuidesOnSameLineAsNoteheads;
                Ser_Midi_MiddleC = copy.Ser_Midi_MiddleC;
            }
        }

        [ProtoMember(1)]
        public Dictionary<ushort, YesNoWindowResponse> DoWithoutAsking_YesNo;
        [ProtoMember(2)]
        public Dictionary<ushort, bool> DoWithoutAsking_Confirm;
        [ProtoMember(3)]
        public Dictionary<ushort, bool> YesNoMessageBox_OptionalExtraCheckboxDef;
        [ProtoMember(4)]
        public Dictionary<ushort, bool> SimpleOptions_PRIVATE;

        [ProtoMember(7)]
        public bool Ser_performance_useTransitions;

        /// <summary>
        /// ShowGuides itself is not serialized. It is copied to and from Ser_ShowGuides in the
        /// hooks below.
        /// </summary>
        public ShowGuidesType ShowGuides;
        [ProtoMember(8)]
        public ShowGuidesType Ser_ShowGuides;

        public const bool default_performance_useTransitions = true;
        public const ShowGuidesType default_performance_alwaysShowAllGuides = ShowGuidesType.OneTuplet;

        /// <summary>
        /// PreparePostDeser sets this field directly rather than through UseLowCPUOptions, so the
        /// saved guides and transitions are not replaced by the preset.
        /// </summary>
        private bool _useLowCPUOptions; //Saved as a serialized variable with a different name

        [ProtoMember(9)]
        public bool Ser_UseLowCPUOptions;

        [ProtoMember(10)]
        public bool AllowGuidesOnSameLineAsNoteheads;

        [ProtoMember(11)]
        public short Ser_Midi_MiddleC;

        //If performance is low, we prefer to show fewer guides and no transitions.
        public bool UseLowCPUOptions
        {
            get => _useLowCPUOptions;
            // Every assignment overwrites ShowGuides and performance_useTransitions with the
            // preset for that mode.
            set
            {
                _useLowCPUOptions = value;

                if (value)
                {
                    ShowGuides = ShowGuidesType.Bar;
                    performance_useTransitions = false;
                }
                else
                {
                    ShowGuides = ShowGuidesType.OneTuplet;
                    performance_useTransitions = true;

                }
            }
        }

        public Pitch Midi_MiddleC
        {
            get
            {
                // A zero or negative value, including one missing from the file, is replaced with
                // 80 and written back, so this getter changes the object.
                if (Ser_Midi_MiddleC <= 0)
                    Ser_Midi_MiddleC = 80;
                return (Pitch)Ser_Midi_MiddleC;
            }
        }

        public int WarnUserBeforeCreatingMidiFileLength
            => UseLowCPUOptions ? 750 : 1000;

        public TimeSpan BackupFrequency 
            => UseLowCPUOptions ? new TimeSpan(0,5,0) : new TimeSpan(0, 1, 30);
        
        public bool performance_useTransitions = true;

        [ProtoBeforeSerialization]

        public void PrepareForSer()
        {
            // The serialized fields are only refreshed here, just before writing.
            this.Ser_UseLowCPUOptions = UseLowCPUOptions;
            this.Ser_ShowGuides = ShowGuides;
            this.Ser_performance_useTransitions = performance_useTransitions;
        }

        [ProtoAfterDeserialization]
        public void PreparePostDeser()
        {
            // This restores the runtime values from their serialized copies after reading.
            this._useLowCPUOptions = Ser_UseLowCPUOptions;
            this.ShowGuides = Ser_ShowGuides;
            this.performance_useTransitions = Ser_performance_useTransitions;

            //We didn't always have this setting - we don't map it to user settings files because they don't update and then users get left behind with null values
            if (YesNoMessageBox_OptionalExtraCheckboxDef == null)
                YesNoMessageBox_OptionalExtraCheckboxDef = new Dictionary<ushort, bool>();

            // Empty dictionaries are not written to the file, so they read back as null.
            if (SimpleOptions_PRIVATE == null)
                SimpleOptions_PRIVATE = new Dictionary<ushort, bool>();
            if (DoWithoutAsking_Confirm == null)
                DoWithoutAsking_Confirm = new Dictionary<ushort, bool>();
            AddMissingMessageKeys();
        }

        /// <summary>
        /// Every message key (the Messages.MsgKey_* constants) starts as Ask and not done without
        /// asking, so the dialogs and the options window can index both dictionaries by any key.
        /// </summary>
        private void AddMissingMessageKeys()
        {
            foreach (var f in typeof(Messages).GetFields())
                if (f.IsLiteral && f.Name.StartsWith("MsgKey_"))
                {
                    ushort key = (ushort)f.GetValue(null);
                    if (!DoWithoutAsking_YesNo.ContainsKey(key)) DoWithoutAsking_YesNo.Add(key, YesNoWindowResponse.Ask);
                    if (!DoWithoutAsking_Confirm.ContainsKey(key)) DoWithoutAsking_Confirm.Add(key, false);
                }
        }

        public bool GetSimpleSetting(ushort key)
        {
            // A missing key gets its default stored, so later reads return the same value even if
            // the defaults change.
            if(!SimpleOptions_PRIVATE.ContainsKey(key))
                SimpleOptions_PRIVATE.Add(key, GetSimpleOptionDefault(key));

            return SimpleOptions_PRIVATE[key];
        }

        public void SetSimpleSetting(ushort key, bool val)
        {
            if(SimpleOptions_PRIVATE.ContainsKey(key))
            {
                SimpleOptions_PRIVATE[key] = val;
            }
            else
            {
                SimpleOptions_PRIVATE.Add(key, val);
            }
        }

        public bool GetConfirmSetting(ushort key)
        {
            // A key that is not present counts as false.
            return DoWithoutAsking_Confirm.ContainsKey(key) && DoWithoutAsking_Confirm[key];
        }

        private bool GetSimpleOptionDefault(ushort msgKey)
        {
            // Keys not listed here default to true.
            return msgKey switch
            {
                7 => false,
                19 => true,
                27 => true,
                29 => true,
                33 => false,
                _ => true
            };
        }

        /// <summary>
        /// MemberwiseClone shares the dictionaries, so each one is replaced with a fresh copy.
        /// Edits to the clone then don't reach the original.
        /// </summary>
        public IDeepCloneable DeepClone()
        {
            //There is no type checking that comes with the regular memberwiseClone method
            var cl = (ControlSettingsFile)MemberwiseClone();

            //Poor man's deep clone
            cl.DoWithoutAsking_Confirm = new Dictionary<ushort, bool>();
            foreach (var kvPair in this.DoWithoutAsking_Confirm)
                cl.DoWithoutAsking_Confirm.Add(kvPair.Key, kvPair.Value);
            cl.DoWithoutAsking_YesNo = new Dictionary<ushort, YesNoWindowResponse>();
            foreach (var kvPair in this.DoWithoutAsking_YesNo)
                cl.DoWithoutAsking_YesNo.Add(kvPair.Key, kvPair.Value);
            cl.YesNoMessageBox_OptionalExtraCheckboxDef = new Dictionary<ushort, bool>();
            foreach (var kvPair in this.YesNoMessageBox_OptionalExtraCheckboxDef)
                cl.YesNoMessageBox_OptionalExtraCheckboxDef.Add(kvPair.Key, kvPair.Value);
            cl.SimpleOptions_PRIVATE = new Dictionary<ushort, bool>();
            foreach (var kvPair in this.SimpleOptions_PRIVATE)
                cl.SimpleOptions_PRIVATE.Add(kvPair.Key, kvPair.Value);

            return cl;
        }


    }
}
