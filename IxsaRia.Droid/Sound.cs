/*
 * Plays one of eight bundled buzzer sounds, or gives a short vibration instead when an external
 * audio output such as a Bluetooth, USB or wired headset is connected. A static table of preloaded
 * players is built once, on first use of the type. Each player is prepared and started muted, and
 * its seek-complete handler then restores full volume and starts again. Playing a buzzer therefore
 * only has to seek to the start.
 */
using Android.Content;
using Android.Media;
using Android.OS;
using MivaZo.DependencyInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxsaRia.Droid
{
	public class Sound : ISound
	{

		public Context Context { get; set; }

		private static MediaPlayer player;
		/// <summary>
		/// A buzzer whose player fails to load is left out, so this may hold fewer than eight
		/// entries.
		/// </summary>
		private static Dictionary<int, MediaPlayer> players = CreatePlayers();
		public static MediaPlayer Player { get => player; set => player = value; }

		private static readonly AudioDeviceType[] ExternalDevices = new[]
            { AudioDeviceType.BleBroadcast, AudioDeviceType.BleHeadset, AudioDeviceType.BleSpeaker, AudioDeviceType.BluetoothA2dp, AudioDeviceType.BluetoothSco,
            AudioDeviceType.UsbAccessory, AudioDeviceType.UsbDevice, AudioDeviceType.UsbHeadset, AudioDeviceType.WiredHeadphones,
            AudioDeviceType.WiredHeadset };

		/// <summary>
		/// Maps indexes 0 to 7 to raw resource ids; the dictionary is rebuilt on every access.
		/// </summary>
		private static Dictionary<int, int> BuzzerLibrary
		{
			get
			{
				var buzzers = new Dictionary<int, int>();
				buzzers.Add(0, Resource.Raw.buzzer1);
				buzzers.Add(1, Resource.Raw.buzzer2);
				buzzers.Add(2, Resource.Raw.buzzer3);
				buzzers.Add(3, Resource.Raw.buzzer4);
				buzzers.Add(4, Resource.Raw.buzzer5);
				buzzers.Add(5, Resource.Raw.buzzer6);
				buzzers.Add(6, Resource.Raw.buzzer7);
				buzzers.Add(7, Resource.Raw.buzzer8);
				return buzzers;
			}
		}

		private static Dictionary<int, MediaPlayer> CreatePlayers()
		{
			var buzzerPlayers = new Dictionary<int, MediaPlayer>();
			for (int i = 0; i < 8; i++)
			{
				try
				{
					var buzzer = MediaPlayer.Create(Android.App.Application.Context, BuzzerLibrary[i]);
					buzzer.Stop();
					buzzer.Prepared += PlayerPreparedHandler;
					buzzer.Prepare();
					buzzerPlayers.Add(i, buzzer);
				}
				catch (Exception)
				{
				}
			}
			return buzzerPlayers;
		}

		public void PlayBuzzer(int buzzerId)
		{
			try
			{
				var audioManager = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
				var devices = audioManager.GetDevices(GetDevicesTargets.Outputs);

				bool isWearableConnected = false;
				foreach (var device in devices)
				{
					// One matching output is enough to choose vibration over sound.
					if (ExternalDevices.Contains(device.Type))
					{
						isWearableConnected = true;
						break;
					}
				}

				if (isWearableConnected)
				{
					Vibrator vibrator = (Vibrator)Android.App.Application.Context.GetSystemService(Context.VibratorService);
					// One 50 ms pulse at amplitude 128 on the 1 to 255 scale.
					vibrator.Vibrate(VibrationEffect.CreateOneShot(50, 128));
				}
				else if (players.ContainsKey(buzzerId))
				{
					var buzzer = players[buzzerId];
					// Seeking fires SeekCompleteHandler, which raises the volume and starts
					// playback; an id not in the table plays nothing.
					buzzer.SeekTo(0);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

        private static void PlayerPreparedHandler(object sender, EventArgs e)
        {
            var player = sender as MediaPlayer;
            // Starting muted keeps the first playback after preparing silent.
            player.SetVolume(0, 0);
            player.Start();
            player.SeekComplete += SeekCompleteHandler;
        }

        private static void SeekCompleteHandler(object sender, EventArgs e)
        {
            var player = sender as MediaPlayer;
            player.SetVolume(1, 1);
            player.Start();
        }
    }
}
