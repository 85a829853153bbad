/*
 * Exercises the extras around the runtime: flat panning by screen position, gizmo drawing, CSV
 * output, the colour correction image effect, the crash sample and the debug filter. Tests needing
 * a view use StartWithCameraBack, so that world positions map onto a 1920 by 1080 screen at a
 * known scale. Results are read from the shapes Gizmos records, the messages and breaks Debug
 * counts, and the last material and destination Graphics keeps.
 */
using System;
using System.IO;
using Caldavo.Extended;
using UnityEngine;
using UnityEngine.CrashLog;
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
        /// <summary>
        /// A camera 10 units back from the origin: one world unit there is about 93.5 pixels.
        /// </summary>
        private static Camera StartWithCameraBack(Action<MConfig> configure = null)
        {
            Start(configure);
            Camera.main.transform.position = new Vector3(0, 0, -10);
            // One step after moving the camera runs a frame with the camera in its new place.
            Step();
            return Camera.main;
        }

        [Fact]
        public void Flat_panning_pans_and_attenuates_by_the_screen_position()
        {
            StartWithCameraBack(c => c.DistanceFactor = 2);
            GameObject enemy = new GameObject("Enemy");
            enemy.transform.position = new Vector3(2, 0, 0);

            MHandle handle = Sound(10, "enemy").PlayFlat(enemy.transform);
            Step();
            AudioSource source = Playing("enemy");
            // At 93.5 pixels a unit, x = 2 lies 187 pixels right of the centre at 960, and 187 /
            // 960 gives a pan of 0.195. The distance 2 doubled by DistanceFactor 2 is 4, so the
            // logarithmic factor is 1/4.
            Assert.Equal(0.195f, source.panStereo, 2);
            Assert.Equal(1f / 4, source.volume, 3);

            enemy.transform.position = new Vector3(-2, 0, 0);
            Step();
            Assert.Equal(-0.195f, source.panStereo, 2);
            bool onScreen;
            // x = 20 lies 1870 pixels from the centre, beyond the 960 half width, so it is off
            // screen.
            MFlatPanning.GetAudioParameters(new Vector3(20, 0, 0), out _, out _, out onScreen);
            Assert.False(onScreen);
            MFlatPanning.GetAudioParameters(new Vector3(2, 0, 0), out _, out _, out onScreen);
            Assert.True(onScreen);

            MManager.Config.DynamicDistanceFactor = true;
            MFlatPanning.DynamicDistanceFactor = 0.5f;
            // With dynamic scaling, 4 units times DistanceFactor 2 times the dynamic factor 0.5
            // comes back to 4.
            handle.SetFlatPosition(new Vector3(4, 0, 0));
            Assert.Equal(4, handle._instance.Distance, 3);

            // Before a manager has started there is no config, and the distance is not scaled.
            typeof(MManager).GetProperty("Config").SetValue(null, null);
            float distance;
            MFlatPanning.GetAudioParameters(new Vector3(4, 0, 0), out _, out distance, out _);
            Assert.Equal(4, distance, 3);
        }

        [Fact]
        public void Gizmos_draw_falloff_spheres_pan_depth_lines_and_the_pan_indicator()
        {
            Camera cam = StartWithCameraBack(c => c.PanDebth = 0.5f);
            // The pan-depth shapes below are checked against MFlatPanning.UnitLength after this
            // call.
            MFlatPanning.GetAudioParameters(Vector3.zero, out _, out _, out _);

            // Around (1, 2, 3) this draws the inner sphere of radius 2, three lines starting on
            // the inner radius such as (3, 2, 3), and the outer sphere of radius 5.
            MGizmos.DrawFalloffGizmo(new Vector3(1, 2, 3), 2, 5);
            Assert.Equal(new[] { "WireSphere", "Line", "Line", "Line", "WireSphere" }, Gizmos.Drawn.ConvertAll(d => d.Kind));
            Assert.Equal(2f, Gizmos.Drawn[0].Radius);
            Assert.Equal(new Vector3(3, 2, 3), Gizmos.Drawn[1].From);
            Assert.Equal(5f, Gizmos.Drawn[4].Radius);

            Gizmos.Drawn.Clear();
            MGizmos.DrawPanDepthGizmo();
            // The second shape is a line one unit wide centred on screen x 960. Shape 42 is the
            // magenta depth marker at 0.75 of the width, half way from centre to edge for a pan
            // depth of 0.5.
            Assert.Equal(2 + 40 + 2 + 6, Gizmos.Drawn.Count);
            Assert.Equal(960 - MFlatPanning.UnitLength / 2, cam.WorldToScreenPoint(Gizmos.Drawn[1].From).x, 2);
            Assert.Equal(960 + MFlatPanning.UnitLength / 2, cam.WorldToScreenPoint(Gizmos.Drawn[1].To).x, 2);
            Gizmos.Shape depth = Gizmos.Drawn[42];
            Assert.Equal(new Color(1, 0, 1, 1), depth.Color);
            Assert.Equal(cam.ScreenToWorldPoint(new Vector3(0.75f * 1920, 0, 1.3f)), depth.From);

            Gizmos.Drawn.Clear();
            // A point on screen draws line, icon, line, while x = 100, far off screen, draws 2
            // shapes.
            MGizmos.DrawPanIndicator(new Vector3(1, 0, 0), 0.5f);
            Assert.Equal(new[] { "Line", "Icon", "Line" }, Gizmos.Drawn.ConvertAll(d => d.Kind));
            Assert.Equal(cam.ScreenToWorldPoint(new Vector3(0.75f * 1920, 0.2f * 1080, 1.3f)), Gizmos.Drawn[0].To);
            Gizmos.Drawn.Clear();
            MGizmos.DrawPanIndicator(new Vector3(100, 0, 0), 0.5f);
            Assert.Equal(2, Gizmos.Drawn.Count);
        }

        [Fact]
        public void Csv_data_exports_its_rows_to_a_file_in_the_given_folder()
        {
            MCsvData csv = new MCsvData();
            csv.WriteLine(new[] { "sound", "voices" });
            csv.WriteLine();
            // Cells are joined by "; " and each row ends with the platform newline, and a row
            // written with no cells reads NULL.
            Assert.Equal("sound; voices" + Environment.NewLine + "NULL" + Environment.NewLine, csv.Output());

            string folder = Directory.CreateTempSubdirectory().FullName;
            csv.Export("voices.csv", folder);
            Assert.Equal(csv.Output(), File.ReadAllText(Path.Combine(folder, "voices.csv")));
            // Without a folder, no file of that name appears in the working directory.
            csv.Export("nowhere.csv");
            Assert.False(File.Exists("nowhere.csv"));
        }

        [Fact]
        public void Colour_correction_blits_each_frame_through_its_material_with_the_current_ramp()
        {
            Camera cam = StartWithCameraBack();
            // The camera renders to a texture so the blit destination can be compared with it.
            cam.targetTexture = new RenderTexture(1920, 1080, 24);
            ColorCorrectionEffect effect = cam.gameObject.AddComponent<ColorCorrectionEffect>();
            effect.textureRamp = new Texture();

            Step();
            Material material = Graphics.LastMaterial;
            Assert.Same(effect.textureRamp, material.GetTexture("_RampTex"));
            Assert.Same(cam.targetTexture, Graphics.LastDestination);

            // A new ramp is picked up on the next frame while the same material is reused.
            effect.textureRamp = new Texture();
            Step();
            Assert.Same(material, Graphics.LastMaterial);
            Assert.Same(effect.textureRamp, material.GetTexture("_RampTex"));
        }

        [Fact]
        public void Crash_sample_starts_reporting_in_Awake_and_throws_on_request()
        {
            Start();
            // Adding the component runs Awake, which sets the project ID that crash reporting
            // reads.
            ThrowMeAnException sample = new GameObject("Crash").AddComponent<ThrowMeAnException>();

            Assert.Equal("Unity Project ID", CrashReporting.ProjectId);
            Assert.Equal("Button press exception", Assert.Throws<Exception>(() => sample.CrashForMe()).Message);
        }

        [Fact]
        public void Debug_filter_logs_and_breaks_only_for_sounds_that_match()
        {
            Start();
            MDebug.SoundFilter = "foot";
            MDebug.BreakOnFilter = true;
            // Breaks are counted before playing, so only breaks from these plays raise the count.
            int breaks = Debug.Breaks;

            // footstep matches the filter foot and is logged, while door is neither logged nor
            // breaks.
            Sound(10, "footstep").Play2D(0.5f);
            Sound(10, "door").Play2D(0.5f);
            Assert.Contains(Debug.Messages, m => m.StartsWith("Log: footstep intance pan: 0.5"));
            Assert.DoesNotContain(Debug.Messages, m => m.Contains("door"));
            Assert.True(Debug.Breaks > breaks);
            Assert.False(MDebug.DebugFilter("door"));

            // LogObject applies the same filter to the sound's name and logs the object's name
            // beside it.
            MDebug.LogObject("played", Sound(10, "footstep"), new GameObject("Player"));
            MDebug.LogObject("played", Sound(10, "door"), new GameObject("Door"));
            Assert.Contains("Log: played (sound: footstep, object: Player)", Debug.Messages);
            Assert.DoesNotContain(Debug.Messages, m => m.Contains("Door"));
        }
    }
}
