/*
 * Loads one embedded sound into a supplied audio player, plays it on request and disposes the
 * player along with itself.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Plugin.SimpleAudioPlayer;

namespace ZendaLia.Droid
{
    public class Beep : IDisposable
    {
        readonly ISimpleAudioPlayer _player;
        readonly object _mutex = new object();

        public Beep(ISimpleAudioPlayer player)
        {
            _player = player;

            var resourceStream = GetType().Assembly.GetManifestResourceStream("ZendaLia.Droid.Resources.raw.beep.mp3");
            _player.Load(resourceStream);
        }

        public Task BeepAsync()
        {
            // TryEnter does not wait. A call that finds another thread inside Play skips its beep
            // instead of queuing it.
            if (Monitor.TryEnter(_mutex))
            {
                try
                {
                    _player.Play();
                }
                finally
                {
                    Monitor.Exit(_mutex);
                }
            }
            return Task.CompletedTask;
        }

        public void BeepPlay()
        {
            // Plays without taking the mutex, so it is never skipped because BeepAsync is running.
            _player.Play();
        }

        public void Dispose()
        {
            _player.Dispose();
        }
    }
}
