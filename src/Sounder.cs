/*
 * Plays Windows system sounds through native user32 and kernel32 calls.
 */
using System.Runtime.InteropServices;

namespace PelteTor.Common;

public class Sounder
{
    [DllImport("kernel32.dll")]
    public static extern int Beep(int dwFreq, int dwDuration);
    //操作message的API函数，播放系统声音
    [DllImport("user32.dll")]
    public static extern int MessageBeep(uint uType);

    /// <summary>
    /// Maps each SoundType to one of the MessageBeep codes below; a value outside the three enum
    /// members plays nothing.
    /// </summary>
    public static void Beep(SoundType type)
    {
        switch (type)
        {
            case SoundType.Warning:
                MessageBeep(Warning);
                break;
            case SoundType.Info:
                MessageBeep(Information);
                break;
            case SoundType.Error:
                MessageBeep(Error);
                break;
        }
    }
    /// <summary>
    /// These are public static and not readonly, so a change anywhere alters what Beep plays.
    /// </summary>
    public static uint Ok = 0x00000000;
    public static uint Error = 0x00000010;
    public static uint Question = 0x00000020;
    public static uint Warning = 0x00000030;
    public static uint Information = 0x00000040;
}
public enum SoundType
{
    Warning,
    Info,
    Error
}
