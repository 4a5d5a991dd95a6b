/*
 * Holds a cache of comparers for beats, locations and voice groups, each created lazily per thread
 * and then reused on that thread. The comparer classes themselves order music objects by beat,
 * grace order, voice group and bar.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
  public static class Comparers
  {
    /// <summary>
    /// [ThreadStatic] fields start as null on every thread because a field initializer would run
    /// only once, so each getter creates its comparer on first use in that thread.
    /// </summary>
    [ThreadStatic]
    private static DRWPF.SydeRio.CompareByBeat_I _compareByBeat_I;
    [ThreadStatic]
    private static CompareByBeatEtc _beatComparer_M;
    [ThreadStatic]
    private static DRWPF.SydeRio.BeatComparer _beatComparer;
    [ThreadStatic]
    private static CompareByAAPEtc _aAPComparer;
    [ThreadStatic]
    private static DRWPF.SydeRio.CompareVoiceGroup _voiceGroupComparer;
    [ThreadStatic]
    private static DRWPF.SydeRio.CompareByLocation_GNOwners _locComparer_GNOwners;
    [ThreadStatic]
    public static DRWPF.SydeRio.CompareByLocation _locComparer;

    public static DRWPF.SydeRio.CompareByBeat_I CompareByBeat_I
    {
      get
      {
        if (Comparers._compareByBeat_I == null)
          Comparers._compareByBeat_I = new DRWPF.SydeRio.CompareByBeat_I();
        return Comparers._compareByBeat_I;
      }
    }

    public static CompareByBeatEtc BeatComparer_M
    {
      get
      {
        if (Comparers._beatComparer_M == null)
          Comparers._beatComparer_M = new CompareByBeatEtc();
        return Comparers._beatComparer_M;
      }
    }

    public static DRWPF.SydeRio.BeatComparer BeatComparer
    {
      get
      {
        if (Comparers._beatComparer == null)
          Comparers._beatComparer = new DRWPF.SydeRio.BeatComparer();
        return Comparers._beatComparer;
      }
    }

    public static CompareByAAPEtc AAPComparer
    {
      get
      {
        // The shared AAP comparer is created with useCachedPitch = true, so every caller of
        // AAPComparer on the thread gets that setting.
        if (Comparers._aAPComparer == null)
          Comparers._aAPComparer = new CompareByAAPEtc()
          {
            useCachedPitch = true
          };
        return Comparers._aAPComparer;
      }
    }

    public static DRWPF.SydeRio.CompareVoiceGroup VoiceGroupComparer
    {
      get
      {
        if (Comparers._voiceGroupComparer == null)
          Comparers._voiceGroupComparer = new DRWPF.SydeRio.CompareVoiceGroup();
        return Comparers._voiceGroupComparer;
      }
    }

    public static DRWPF.SydeRio.CompareByLocation_GNOwners LocComparer_GNOwners
    {
      get
      {
        if (Comparers._locComparer_GNOwners == null)
          Comparers._locComparer_GNOwners = new DRWPF.SydeRio.CompareByLocation_GNOwners();
        return Comparers._locComparer_GNOwners;
      }
    }

    public static DRWPF.SydeRio.CompareByLocation LocComparer
    {
      get
      {
        if (Comparers._locComparer == null)
          Comparers._locComparer = new DRWPF.SydeRio.CompareByLocation();
        return Comparers._locComparer;
      }
    }
  }

  /// <summary>
  /// Ordering, equality and hashing all go through GenMethods beat helpers. Beats that BeatsEqual
  /// treats as equal must get the same Beat2HashCode for hashed collections to work.
  /// </summary>
  [ProtoContract()]
  public class BeatComparer : IComparer<float>, IEqualityComparer<float>
  {
    public int Compare(float one, float two) => DRWPF.SydeRio.GenMethods.BeatCompare(one, two);

    public bool Equals(float one, float two) => DRWPF.SydeRio.GenMethods.BeatsEqual(one, two);

    public int GetHashCode(float one) => DRWPF.SydeRio.GenMethods.Beat2HashCode(one);
  }

  public class CompareByBeat_I : IComparer<IMusObjPlaceHolder>
  {
    /// <summary>
    /// Orders by beat, then by GnOrder. For example, two objects at beat 2 with GnOrder 1 and 0 put
    /// the GnOrder 0 one first.
    /// </summary>
    public int Compare(IMusObjPlaceHolder a, IMusObjPlaceHolder b)
    {
      int num = DRWPF.SydeRio.GenMethods.BeatCompare(a.beat, b.beat);
      if (num == 0)
        num = a.GnOrder.CompareTo(b.GnOrder);
      return num;
    }
  }

  /// <summary>
  /// Compares an object against a bare beat value, with GetComparedValue exposing the beat it is
  /// compared on.
  /// </summary>
  public class CompareByBeat : IComparerMixed<MusObj, float>
  {
    public int Compare(MusObj a, float b) => DRWPF.SydeRio.GenMethods.BeatCompare(a.beat, b);

    public float GetComparedValue(MusObj a) => a.beat;
  }

  public class CompareByLocation_GNOwners : IComparer<MusObj>
  {
    public static bool Equals(MusObj a, MusObj b) => DRWPF.SydeRio.CompareByLocation_GNOwners.CompareStatic(a, b) == 0;

    public int Compare(MusObj a, MusObj b)
    {
      return DRWPF.SydeRio.CompareByLocation_GNOwners.CompareStatic(a, b);
    }

    /// <summary>
    /// Orders by voice group, then bar number, then beat. GnOrder is not compared, so objects at
    /// the same beat in the same bar and voice group, grace notes included, compare as 0 and Equals
    /// returns true for them.
    /// </summary>
    public static int CompareStatic(MusObj a, MusObj b)
    {
      int num = DRWPF.SydeRio.CompareVoiceGroup.CompareStatic(a, b);
      if (num == 0)
      {
        int barNumber1 = a.ParentBar.BarNumber;
        int barNumber2 = b.ParentBar.BarNumber;
        num = barNumber1.CompareTo(barNumber2);
        if (num == 0)
          num = DRWPF.SydeRio.GenMethods.BeatCompare(a.beat, b.beat);
      }
      return num;
    }
  }
}
