namespace MivaZo.DependencyInterfaces
{
    //Service to play system sounds
    public interface ISound
    {
        /// <summary>
        /// Plays the equivalent of a system buzzer.  Buzzer ID's are values from 1005 to 1057, and maps directly, but imprecisely, to various system sounds.
        /// </summary>
        /// <see cref="https://stackoverflow.com/questions/15254331/ipod-play-sound-effect-audio-toolbox-system-sound-id"/>
        /// <param name="buzzerId">1005-1057, value determines the sound played.</param>
        void PlayBuzzer(int buzzerId);
    }
}
