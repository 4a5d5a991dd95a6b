namespace DRWPF.Sound
{
    /// <summary>
    /// Major keys, in the order of the key-signature table in EnumMethods. They start at 15:
    /// ToMajor maps any value below 15 up by 15 and leaves these as they are.
    /// </summary>
    public enum MusicKey
    {
        C_Major = 15,
        G_Major,
        D_Major,
        Ds_Cs_Major,
        As_Major,
        Es_Major,
        Bs_Major,
        Fs_Major,
        Fb_Major,
        Cb_Major,
        Gb_Major,
        Db_Major,
        Af_Major,
        Eb_Major,
        Bb_Major
    }
}
