// Does Unity's part and no more: makes the objects, starts MManager and steps the frames.
using System;
using Caldavo;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        new GameObject("Audio").AddComponent<MManager>();

        MSound sound = ScriptableObject.CreateInstance<MSound>();
        sound.name = "Beep";
        sound.SpatialProp = new MSpatialProp();
        // 44100 samples at 44100 Hz on one channel make a one-second clip.
        sound.PItems.Add(new MPlayableItem { Content = AudioClip.Create("beep", 44100, 1, 44100, false) });

        // The new camera stands at the origin, so (3, 0, 4) forms a 3-4-5 triangle with it.
        MHandle handle = sound.Play(new Vector3(3, 0, 4));
        // The instance is kept here because the loop runs until the handle no longer has one, and
        // its pool state is read at the end.
        MInstance instance = handle._instance;
        Console.WriteLine("Playing 'beep' (1 s) at distance 5 from the listener.");

        for (int frame = 1; handle.HasInstance; frame++)
        {
            EngineLoop.Step(0.1f);
            // Only sources that are still playing are printed, so frames after the clip ends print
            // nothing.
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (source.isPlaying)
                    Console.WriteLine("frame " + frame + ": volume " + source.volume.ToString("0.00") + ", pitch " + source.pitch.ToString("0.00") + ", time " + source.time.ToString("0.00"));
            }
        }

        MPoolManager pools = MPoolManager.Instance;
        // The voice counts as pooled when neither the active list nor the virtual list holds any
        // voice.
        Console.WriteLine("Ended. Voice pooled: " + (pools._vActive.Count == 0 && pools._vVirtual.Count == 0)
            + ", child pooled: " + (pools.ActiveVoiceCount == 0)
            + ", instance pooled: " + (instance.Status == MUtil.PoolState.Available));
    }
}
