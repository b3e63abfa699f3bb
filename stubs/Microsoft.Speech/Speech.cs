// Stand-in for Microsoft.Speech (Speech Platform SDK), so that KBotTracker's Cortex.AudioTrackingWithSR
// compiles; nothing calls that method. No recogniser is installed here: InstalledRecognizers is empty,
// and an engine recognises nothing.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.Recognition
{
    public enum RecognizeMode
    {
        Single,
        Multiple
    }

    public class RecognizerInfo
    {
        public string Id { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    public class RecognitionResult
    {
        public string Text { get; private set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; private set; }
    }

    public class SpeechHypothesizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; private set; }
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs
    {
    }

    public class Choices
    {
        public void Add(params string[] phrases)
        {
        }
    }

    public class GrammarBuilder
    {
        public CultureInfo Culture { get; set; }

        public void Append(Choices alternateChoices)
        {
        }
    }

    public class Grammar
    {
        public Grammar(GrammarBuilder builder)
        {
        }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        public SpeechRecognitionEngine(string recognizerId)
        {
        }

#pragma warning disable 67 // never raised: nothing is recognised
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
#pragma warning restore 67

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(new RecognizerInfo[0]);
        }

        public void LoadGrammar(Grammar grammar)
        {
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
        }

        public void RecognizeAsyncCancel()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Speech.AudioFormat
{
    public enum EncodingFormat
    {
        Pcm
    }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(EncodingFormat encodingFormat, int samplesPerSecond, int bitsPerSample,
            int channelCount, int averageBytesPerSecond, int blockAlign, byte[] formatSpecificData)
        {
        }
    }
}
