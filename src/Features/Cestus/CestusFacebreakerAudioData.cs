/*
 * Fixed stereo 48 kHz audio format and two clip lengths, counted in frames.
 */
namespace HaldorExpansion.Features.Cestus
{
    internal static partial class CestusFacebreakerAudioData
    {
        internal const int SampleRate = 48000;
        internal const int Channels = 2;
        /// <summary>
        /// At 48000 Hz, 71040 frames last 1.48 seconds and 89760 frames last 1.87 seconds.
        /// </summary>
        internal const int NoStaggerFrames = 71040;
        internal const int WithStaggerFrames = 89760;
    }
}
