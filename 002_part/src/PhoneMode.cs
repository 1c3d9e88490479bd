/// <summary>
/// Background music modes stored as ints in PlayerPrefs "AudioPhoneMode".
/// </summary>
public static class AudioPhoneMode
{
    public const int Stop = 0;
    public const int Repeat = 1;
    public const int Playlist = 2;
}

/// <summary>
/// Background video modes stored as ints in PlayerPrefs "VideoPhoneMode".
/// </summary>
public static class VideoPhoneMode
{
    public const int Stop = 0;
    public const int Repeat = 1;
    public const int Playlist = 2;
}
