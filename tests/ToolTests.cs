using UnityEngine;
using Xunit;
using static Caldavo.Tests.Game;

namespace Caldavo.Tests
{
    /// <summary>
    /// Jobs 13 to 18: flat panning, gizmos, CSV export, colour correction, the crash sample and
    /// the debug helpers.
    /// </summary>
    public class ToolTests
    {
        [Fact]
        public void Debug_filter_logs_and_breaks_only_for_sounds_that_match()
        {
            Start();
            MDebug.SoundFilter = "foot";
            MDebug.BreakOnFilter = true;
            int breaks = Debug.Breaks;

            Sound(10, "footstep").Play2D(0.5f);
            Sound(10, "door").Play2D(0.5f);
            Assert.Contains(Debug.Messages, m => m.StartsWith("Log: footstep intance pan: 0.5"));
            Assert.DoesNotContain(Debug.Messages, m => m.Contains("door"));
            Assert.True(Debug.Breaks > breaks);
            Assert.False(MDebug.DebugFilter("door"));

            MSound footstep = Sound(10, "footstep");
            MDebug.LogObject("played", footstep, new GameObject("Player"));
            MDebug.LogObject("played", Sound(10, "door"), new GameObject("Door"));
            Assert.Contains("Log: played (sound: footstep, object: Player)", Debug.Messages);
            Assert.DoesNotContain(Debug.Messages, m => m.Contains("Door"));
        }
    }
}
