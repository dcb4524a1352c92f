// Stand-in for Unity's UnityWebRequest and download handlers: file:// URLs are read for real on a later frame; other URLs fail with a connection error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
	public sealed class UnityWebRequest : IDisposable
	{
		public enum Result
		{
			InProgress,
			Success,
			ConnectionError
		}

		public const string kHttpVerbGET = "GET";

		public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, object uploadHandler)
		{
			this.uri = uri;
			this.method = method;
			this.downloadHandler = downloadHandler;
		}

		public Uri uri { get; }
		public string method { get; }
		public DownloadHandler downloadHandler { get; }
		public Result result { get; private set; }
		public string error { get; private set; }
		public long responseCode { get; private set; }

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation(this);
			op.onFinish = Complete;
			EngineLoop.Operations.Add(op);
			return op;
		}

		void Complete()
		{
			if (!uri.IsFile)
			{
				Fail("Cannot connect to destination host");
				return;
			}
			try
			{
				byte[] data = File.ReadAllBytes(uri.LocalPath);
				// The file name without its extension becomes the download's name, and so the
				// audio clip's name.
				downloadHandler?.Receive(data, Path.GetFileNameWithoutExtension(uri.LocalPath));
				result = Result.Success;
				responseCode = 200;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				Fail("Cannot read file: " + e.Message);
			}
		}

		void Fail(string message)
		{
			result = Result.ConnectionError;
			error = message;
			if (downloadHandler != null)
			{
				downloadHandler.error = message;
			}
		}

		public void Dispose() => downloadHandler?.Dispose();
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		internal UnityWebRequestAsyncOperation(UnityWebRequest request)
		{
			webRequest = request;
		}

		public UnityWebRequest webRequest { get; }
	}

	public class DownloadHandler : IDisposable
	{
		public byte[] data { get; private set; }
		public string error { get; internal set; }

		internal virtual void Receive(byte[] bytes, string name) => data = bytes;

		public virtual void Dispose()
		{
		}
	}

	public sealed class DownloadHandlerAudioClip : DownloadHandler
	{
		public DownloadHandlerAudioClip(Uri uri, AudioType audioType)
		{
		}

		public bool compressed { get; set; }
		public bool streamAudio { get; set; }
		public AudioClip audioClip { get; private set; }

		/// <summary>The clip has the file's name and, for Ogg Vorbis, its channels, rate and length; no samples are decoded.</summary>
		internal override void Receive(byte[] bytes, string name)
		{
			base.Receive(bytes, name);
			OggInfo(bytes, out int channels, out int rate, out long samples);
			audioClip = AudioClip.Create(name, (int)samples, channels, rate, streamAudio);
		}

		/// <summary>Reads the Vorbis identification header and the last page's granule position.</summary>
		static void OggInfo(byte[] b, out int channels, out int rate, out long samples)
		{
			channels = 1;
			rate = 44100;
			samples = 0;
			int id = IndexOf(b, "\u0001vorbis");
			// Only the first 4096 bytes are searched, so a file with no Vorbis header there keeps
			// one channel, 44100 Hz and zero samples.
			if (id < 0 || id + 16 > b.Length)
			{
				return;
			}
			channels = Math.Max(1, (int)b[id + 11]);
			rate = Math.Max(1, BitConverter.ToInt32(b, id + 12));
			for (int p = b.Length - 27; p >= 0; p--)
			{
				if (b[p] == 'O' && b[p + 1] == 'g' && b[p + 2] == 'g' && b[p + 3] == 'S')
				{
					samples = Math.Max(0, BitConverter.ToInt64(b, p + 6));
					return;
				}
			}
		}

		static int IndexOf(byte[] b, string s)
		{
			for (int i = 0; i <= Math.Min(b.Length, 4096) - s.Length; i++)
			{
				int k = 0;
				while (k < s.Length && b[i + k] == s[k])
				{
					k++;
				}
				if (k == s.Length)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A request without an audio-clip handler gives null here. Unity's GetContent throws
		/// instead.
		/// </summary>
		public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
	}
}
