/*
 * Constants describing a stereo audio clip's format: sample rate, channels, frame count.
 */
namespace HaldorExpansion.Features.HelOath
{
    internal static partial class HelOathSoulSwapAudioData
    {
        internal const int SampleRate = 44100;
        internal const int Channels = 2;
        /// <summary>
        /// About 1.67 seconds at SampleRate.
        /// </summary>
        internal const int Frames = 73736;
    }
}
