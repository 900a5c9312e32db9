// Stand-in for the Windows speech engine (System.Speech, which Mono lacks): it writes what it would speak as one line.
using System;

namespace System.Speech.Synthesis {
    public sealed class SpeechSynthesizer : IDisposable {
        /// <summary>
        /// SpeakAsync here writes one console line before returning and produces no audio, where
        /// the real class queues the text to be spoken.
        /// </summary>
        public void SpeakAsync(string textToSpeak) { Console.WriteLine("语音: " + textToSpeak); }
        public void Dispose() { }
    }
}
