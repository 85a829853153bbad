/*
 * Static editor gizmo helpers draw audio debugging aids with Unity's Gizmos API: wire spheres with
 * an axis cross for a falloff range, and screen-space overlays for flat panning. Most overlay
 * points go through ScreenPos, which turns fractions of the main camera's pixel size into world
 * points one unit beyond the near clip plane, so the overlay sits just in front of the camera.
 * Every method reads Camera.main or draws with Gizmos, so they belong where Gizmos drawing is
 * valid, such as OnDrawGizmos.
 */
using UnityEngine;
using Caldavo.Extended;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MGizmos
    //Responsibility: Visualise falloff and panning planes in the Editor view
    //-------------------------------------------------------
    public static class MGizmos
    {
        /// <summary>
        /// The inner sphere is drawn green with a red axis cross at the same radius, and the outer
        /// sphere cyan; Gizmos.color is set before each part because the colour carries over
        /// between draw calls.
        /// </summary>
        public static void DrawFalloffGizmo(Vector3 position, float min, float max)
        {
            Gizmos.color = new Color(0f, 1f, 0f, 0.4f);
            Gizmos.DrawWireSphere(position, min);
            SixAchsisGizmo(position, min, new Color(1f, 0f, 0f, 0.8f));
            Gizmos.color = new Color(0f, 1f, 1f, 0.4f);
            Gizmos.DrawWireSphere(position, max);
        }

        /// <summary>
        /// Draws three lines through position, one per world axis, each running from -radius to
        /// +radius; with radius 2 at the origin the x line spans (-2,0,0) to (2,0,0).
        /// </summary>
        public static void SixAchsisGizmo(Vector3 position, float radius, Color col)
        {
            Gizmos.color = col;
            Vector3 v1 = position;
            Vector3 v2 = position;
            v1.x += radius;
            v2.x -= radius;
            Gizmos.DrawLine(v1, v2);
            v1 = position;
            v2 = position;
            v1.y += radius;
            v2.y -= radius;
            Gizmos.DrawLine(v1, v2);
            v1 = position;
            v2 = position;
            v1.z += radius;
            v2.z -= radius;
            Gizmos.DrawLine(v1, v2);
        }

        public static void DrawPanDepthGizmo()
        {
            Camera cam = Camera.main;
            // Integer division: a 1921-pixel-wide view gives a centre x of 960.
            Vector2 center = new Vector2(cam.pixelWidth / 2, cam.pixelHeight / 2);

            Debug.Log("panning units: " + (cam.pixelWidth / MFlatPanning.UnitLength) + " / unit pixels: " + MFlatPanning.UnitLength);
            Gizmos.color = Color.blue;
            // Blue reference bar, UnitLength pixels long, starting at screen centre and raised by
            // a third of the screen height, in front of the near plane as in ScreenPos.
            Vector3 depth = new Vector3(0, 0, cam.nearClipPlane + 1);
            Gizmos.DrawLine(cam.ScreenToWorldPoint((Vector3)(center + new Vector2(MFlatPanning.UnitLength, cam.pixelHeight / 3)) + depth), cam.ScreenToWorldPoint((Vector3)(center + new Vector2(0, cam.pixelHeight / 3)) + depth));

            // The same length centred: UnitLength pixels over the screen width as a fraction.
            Gizmos.DrawLine(ScreenPos(0.5f - ((MFlatPanning.UnitLength / 2f) / MFlatPanning.DynamicDistanceFactor) / cam.pixelWidth, 0.7f), ScreenPos(0.5f + ((MFlatPanning.UnitLength / 2f) / MFlatPanning.DynamicDistanceFactor) / cam.pixelWidth, 0.7f));
            Gizmos.color = new Color(1, 0, 0);
            float delt;

            #region Handle Falloff


            //debug draw falloff
            for (int i = 0; i < MManager.Config.FlatPanningDebth.keys.Length - 1; i++)
            {
                // Each neighbouring pair of curve keys becomes one segment, mirrored around the
                // screen centre: a key time t maps to x = 0.5 + t/2 on the right and 0.5 - t/2 on
                // the left, so time 1 reaches the screen edge, and the curve value gives the
                // height.
                Keyframe A = MManager.Config.FlatPanningDebth.keys[i];
                Keyframe B = MManager.Config.FlatPanningDebth.keys[(i + 1)];
                // A non-zero tangent on either side means the segment is curved, so it is sampled
                // in 20 steps through Evaluate; with both tangents flat, one straight line joins
                // the keys.
                if (A.outTangent != 0 || B.inTangent != 0)
                {
                    // Keys at times 0.2 and 0.6 give a step of 0.02.
                    float step = (B.time - A.time) / 20;
                    for (int j = 0; j < 20; j++)
                    {
                        float time1 = A.time + (j * step);
                        float time2 = A.time + ((j + 1) * step);
                        float val1 = MManager.Config.FlatPanningDebth.Evaluate(time1);
                        float val2 = MManager.Config.FlatPanningDebth.Evaluate(time2);

                        Gizmos.color = new Color(1, 1, 0);
                        Gizmos.DrawLine(ScreenPos(0.5f + (time1 / 2), val1), ScreenPos(0.5f + (time2 / 2), val2));
                        Gizmos.color = new Color(0, 1, 0);
                        Gizmos.DrawLine(ScreenPos(0.5f - (time1 / 2), val1), ScreenPos(0.5f - (time2 / 2), val2));
                    }
                }
                else
                {
                    Gizmos.color = new Color(1, 0, 0);
                    Gizmos.DrawLine(ScreenPos(0.5f + (A.time / 2), A.value), ScreenPos(0.5f + (B.time / 2), B.value));
                    Gizmos.color = new Color(0, 1, 0);
                    Gizmos.DrawLine(ScreenPos(0.5f - (A.time / 2), A.value), ScreenPos(0.5f - (B.time / 2), B.value));
                }
            }
            Gizmos.color = new Color(1, 0, 1, 1f);
            // The configured pan depth is mirrored like the curve times; a PanDebth of 0.6 puts
            // the magenta lines at 0.8 and 0.2 of the screen width.
            delt = 0.5f + (MManager.Config.PanDebth / 2);
            Gizmos.DrawLine(ScreenPos(delt, 0f), ScreenPos(delt, 1f));
            Gizmos.DrawLine(ScreenPos(1f - delt, 0f), ScreenPos(1f - delt, 1f));
            #endregion

            // A translucent blue grid of the centre lines and quarter lines in both directions.
            Gizmos.color = new Color(0, 0, 1, 0.5f);
            delt = 0.5f;
            Gizmos.DrawLine(ScreenPos(delt, 0f), ScreenPos(delt, 1f));
            Gizmos.DrawLine(ScreenPos(0f, delt), ScreenPos(1f, delt));
            delt = 0.25f;
            Gizmos.DrawLine(ScreenPos(delt, 0f), ScreenPos(delt, 1f));
            Gizmos.DrawLine(ScreenPos(0f, delt), ScreenPos(1f, delt));
            delt = 0.75f;
            Gizmos.DrawLine(ScreenPos(delt, 0f), ScreenPos(delt, 1f));
            Gizmos.DrawLine(ScreenPos(0f, delt), ScreenPos(1f, delt));

        }

        public static void DrawPanIndicator(Vector3 position, float pan)
        {
            // Maps pan from -1..1 to a screen fraction, for example -0.5 to 0.25 and 0 to the
            // centre.
            pan = 0.5f + pan / 2;

            Gizmos.color = new Color(1f, 0f, 0f, 0.7f);
            // A short red tick in the bottom fifth of the screen marks the pan position, while the
            // icon is drawn at the world position.
            Gizmos.DrawLine(ScreenPos(pan, 0f), ScreenPos(pan, 0.2f));
            Gizmos.DrawIcon(position, "X");

            // The connecting line is drawn only when the source lies inside the viewport, so an
            // off-screen source leaves just the tick.
            if (IsOnScreen(position))
            {
                Gizmos.color = new Color(1f, 0.5f, 0.5f, 0.4f);
                Gizmos.DrawLine(position, ScreenPos(pan, 0.2f));
            }
        }

        public static Vector3 ScreenPos(Vector2 input)
        {
            return ScreenPos(input.x, input.y);
        }

        public static bool IsOnScreen(Vector3 position)
        {
            Camera cam = Camera.main;

            Vector3 screenPos = cam.WorldToViewportPoint(position);

            // Viewport coordinates run 0..1 across the camera view; the non-short-circuit &
            // evaluates all four tests and is true only if every bound holds.
            return screenPos.x >= 0 & screenPos.x <= 1 & screenPos.y >= 0 & screenPos.y <= 1;
        }

        public static Vector3 ScreenPos(float x, float y)
        {
            Camera cam = Camera.main;

            float width = cam.pixelWidth;
            float height = cam.pixelHeight;

            // Mathf.Lerp clamps its fraction to 0..1, so values outside that range land on the
            // screen edge; x = 0.25 on a 1920-pixel width gives 480 pixels.
            Vector3 smallPos = new Vector3(Mathf.Lerp(0f, width, x), Mathf.Lerp(0f, height, y), cam.nearClipPlane + 1);

            return cam.ScreenToWorldPoint(smallPos);
        }
    }
}
