// 替身：System.Speech 的识别部分（Mono 没有 System.Speech，NuGet 包只在 Windows 上工作）。
// 只有程序调用的成员。“麦克风”是一个文本文件，由环境变量 DESIGNASSISTANT_MICROPHONE 指定，一行一次识别结果；
// 设置了该变量才有一个 zh-CN 识别器。
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition {
    public enum RecognizeMode { Single, Multiple }
    public sealed class RecognizerInfo {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }
    public class Grammar { }
    public class DictationGrammar : Grammar { }
    public sealed class RecognitionResult {
        internal RecognitionResult(string text, float confidence) { Text = text; Confidence = confidence; }
        public string Text { get; private set; }
        public float Confidence { get; private set; }
    }
    public sealed class SpeechRecognizedEventArgs : EventArgs {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; private set; }
    }
    public sealed class RecognizeCompletedEventArgs : EventArgs {
        internal RecognizeCompletedEventArgs(bool cancelled) { Cancelled = cancelled; }
        public bool Cancelled { get; private set; }
    }
    public class SpeechRecognitionEngine : IDisposable {
        static string Microphone { get { return Environment.GetEnvironmentVariable("DESIGNASSISTANT_MICROPHONE"); } }
        string input; Thread listener; volatile bool cancelled;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;
        public SpeechRecognitionEngine(RecognizerInfo recognizer) { if (recognizer == null) throw new ArgumentNullException("recognizer"); }
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() {
            var list = new List<RecognizerInfo>();
            if (!string.IsNullOrEmpty(Microphone)) list.Add(new RecognizerInfo(new CultureInfo("zh-CN")));
            return list.AsReadOnly();
        }
        public void LoadGrammar(Grammar grammar) { if (grammar == null) throw new ArgumentNullException("grammar"); }
        public void SetInputToDefaultAudioDevice() {
            if (string.IsNullOrEmpty(Microphone) || !File.Exists(Microphone)) throw new InvalidOperationException("No audio input device: " + Microphone);
            input = Microphone;
        }
        public void RecognizeAsync(RecognizeMode mode) {
            if (input == null) throw new InvalidOperationException("Audio input not set.");
            string[] lines = File.ReadAllLines(input);
            cancelled = false;
            listener = new Thread(delegate () {
                foreach (string line in lines) {
                    Thread.Sleep(400);
                    if (cancelled) break;
                    if (line.Trim().Length == 0) continue;
                    var heard = SpeechRecognized; if (heard != null) heard(this, new SpeechRecognizedEventArgs(new RecognitionResult(line.Trim(), 0.9f)));
                    if (mode == RecognizeMode.Single) break;
                }
                var done = RecognizeCompleted; if (done != null) done(this, new RecognizeCompletedEventArgs(cancelled));
            }) { IsBackground = true };
            listener.Start();
        }
        public void RecognizeAsyncCancel() { cancelled = true; }
        public void Dispose() { cancelled = true; }
    }
}
