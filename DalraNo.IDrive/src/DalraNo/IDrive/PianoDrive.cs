/*
 * Plays each drive command as a sine tone through NAudio instead of moving anything, with Stop
 * silencing the output. Every tone method stops the single shared WaveOutEvent, initializes it
 * with that command's SignalGenerator and plays it. As a result only one note sounds at a time,
 * and it lasts until the next command. Connected is always true, and Initialize only raises
 * ConnectionOpened. Dispose stops and releases the output device.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading.Tasks;

namespace DalraNo.IDrive
{
	public class PianoDrive : IDrive
	{
		public bool Connected => true;
		public Task<string> Version => Task.FromResult("2206");
		public Task<string> Model => Task.FromResult("Piano");
		public event EventHandler<Exception> CommunicationsError;
		public event EventHandler<MessageEventArgs> ConnectionClosed;
		public event EventHandler ConnectionOpened;

		public void Dispose()
		{
			woe.Stop();
			woe.Dispose();
		}

		public bool Forward()
		{
			// Stopping first leaves the device idle before Init swaps in the new generator,
			// because WaveOutEvent will not re-initialize during playback.
			woe.Stop();
			woe.Init(A);
			woe.Play();

			return true;
		}

		public bool ForwardLeft()
		{
			woe.Stop();
			woe.Init(Af);
			woe.Play();

			return true;
		}

		public bool ForwardRight()
		{
			woe.Stop();
			woe.Init(As);
			woe.Play();

			return true;
		}

		public async Task<bool> Initialize()
		{
			await Task.Run(() =>
			{
				ConnectionOpened?.Invoke(this, null);
			});

			return true;
		}

		public bool Left()
		{
			woe.Stop();
			woe.Init(G);
			woe.Play();

			return true;
		}

		public bool Reverse()
		{
			woe.Stop();
			woe.Init(F);
			woe.Play();

			return true;
		}

		public bool ReverseLeft()
		{
			woe.Stop();
			woe.Init(Fs);
			woe.Play();

			return true;
		}

		public bool ReverseRight()
		{
			woe.Stop();
			woe.Init(E);
			woe.Play();

			return true;
		}

		public bool Right()
		{
			woe.Stop();
			woe.Init(B);
			woe.Play();

			return true;
		}

		public bool Stop()
		{
			// Only halts playback, and the device keeps its last generator until the next Init.
			woe.Stop();
			return true;
		}

		public bool Mode()
		{
			woe.Stop();
			woe.Init(C);
			woe.Play();

			return true;
		}

		/// <summary>
		/// A SignalGenerator produces an endless signal, so a note never ends by itself. A gain of
		/// 0.2 keeps each tone at a fifth of full amplitude.
		/// </summary>
		private readonly WaveOutEvent woe = new WaveOutEvent();
		/// <summary>
		/// Forward commands cluster on A4 (left a semitone below at A♭, right a semitone above at
		/// A#). Reverse commands cluster on F4 with the sides swapped (left F#, right E). Plain
		/// turns use G and B, and Mode plays C5. Frequencies are rounded to whole hertz.
		/// </summary>
		private readonly SignalGenerator E = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 330.0, // E4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator F = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 349.0, // F4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator Fs = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 370.0, // F#4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator G = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 392.0, // G4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator Af = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 415.0, // A♭4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator A = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 440.0, // A4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator As = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 466.0, // A#4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator B = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 494.0, // B4
			Type = SignalGeneratorType.Sin
		};

		private readonly SignalGenerator C = new SignalGenerator
		{
			Gain = 0.2,
			Frequency = 523.0, // C5
			Type = SignalGeneratorType.Sin
		};
	}
}
