using Engine;
using Engine.Audio;
using Engine.Games.Racing;

namespace OffRoad
{
public class CVoicePlayer : IVoicePlayer
{
	private void Play(string voiceName)
	{
		SoundPlayer.PlaySound(voiceName);
	}
	
    /// <summary>
    /// Counts every respawn voice for the life of this instance and is never reset.
    /// </summary>
    private int mRespawnCounter;

    public CVoicePlayer()
    {
        mRespawnCounter = 0;
    }

    public void PlayFinalLapVoice()
    {
        Play("FinalLap");
    }

    public void PlayFinalPlaceVoice(int place)
    {
        // Places outside 1 to 4 play nothing.
        switch (place)
        {
        case 1:
            Play("1stPlace");
            break;
        case 2:
            Play("2ndPlace");
            break;
        case 3:
            Play("3rdPlace");
            break;
        case 4:
            Play("4thPlace");
            break;
        }
    }

    /// <summary>
    /// For example, respawns 1 and 2 play OhNo, respawn 3 plays GetBackInTheRace, and respawn 6
    /// plays it again.
    /// </summary>
    public void PlayRespawnVoice()
    {
        // keep track of how many times the respawn voice has been played
        ++mRespawnCounter;

        // every 3rd time play "Get back in the race" 
        Play((0 == (mRespawnCounter % 3)) ? "GetBackInTheRace" : "OhNo");
    }
}
}
