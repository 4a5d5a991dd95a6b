/*
 * Provides shared comparer instances through static properties. Each thread gets its own instance
 * of each comparer type, created the first time that thread reads the property.
 */
using System;

namespace DRWPF.SydeRio
{
    public static class Comparers
    {
        /// <summary>
        /// ThreadStatic fields start out null on every thread, and an initializer would only run
        /// for one thread, so each getter creates its instance on first read per thread.
        /// </summary>
        [ThreadStatic]
        private static CompareByBeat_I _compareByBeat_I;
        /// <summary>
        /// Each thread sees its own instance, so the lazy check needs no locking.
        /// </summary>
        public static CompareByBeat_I CompareByBeat_I
        {
            get
            {
                if (_compareByBeat_I == null)
                    _compareByBeat_I = new CompareByBeat_I();
                return _compareByBeat_I;
            }
        }

        [ThreadStatic]
        private static CompareByBeatEtc _beatComparer_M;
        
        public static CompareByBeatEtc BeatComparer_M
        {
            get
            {
                if (_beatComparer_M == null)
                    _beatComparer_M = new CompareByBeatEtc();
                return _beatComparer_M;
            }
        }
        [ThreadStatic]
        private static BeatComparer _beatComparer;

        public static BeatComparer BeatComparer
        {
            get
            {
                if (_beatComparer == null)
                    _beatComparer = new BeatComparer(); 
                return _beatComparer;
            }
        }

        [ThreadStatic]
        private static CompareByAAPEtc _aAPComparer;

        public static CompareByAAPEtc AAPComparer
        {
            get
            {
                // This comparer is created with useCachedPitch set to true, so every caller gets
                // that setting.
                if (_aAPComparer == null)
                    _aAPComparer = new CompareByAAPEtc() { useCachedPitch = true };
                return _aAPComparer;
            }
        }

                [ThreadStatic]
        private static CompareVoiceGroup _voiceGroupComparer;

        public static CompareVoiceGroup VoiceGroupComparer
        {
            get
            {
                if (_voiceGroupComparer == null)
                    _voiceGroupComparer = new CompareVoiceGroup(); 
                return _voiceGroupComparer;
            }
        }

        [ThreadStatic]
        private static CompareByLocation_GNOwners _locComparer_GNOwners;
        public static CompareByLocation_GNOwners LocComparer_GNOwners
        {
            get
            {
                if (_locComparer_GNOwners == null)
                    _locComparer_GNOwners = new CompareByLocation_GNOwners(); 
                return _locComparer_GNOwners;
            }
        }

        [ThreadStatic]
        public static CompareByLocation _locComparer;
        public static CompareByLocation LocComparer { get { if (_locComparer == null)
                    _locComparer = new CompareByLocation();
                return _locComparer;
            } } 
    }
}
