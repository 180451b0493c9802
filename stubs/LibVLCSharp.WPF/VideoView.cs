// Stand-in for LibVLCSharp.WPF's VideoView, which is not served here: a plain ContentControl that
// holds the player and draws no video. On Windows the real LibVLCSharp.WPF package takes its place.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
