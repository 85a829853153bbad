/*
 * Gives sounds a pan and distance taken from their screen placement rather than 3D audio
 * placement. PlayFlat triggers an instance and installs UpdateFlatPosition as its positioning
 * override, which passes each position through SetFlatPosition into GetAudioParameters. That
 * method turns a world point into a pan from its horizontal screen position and a distance from
 * its on-screen gap to the point the camera looks at. The focus point and UnitLength are static
 * state shared by every caller.
 */
using UnityEngine;

namespace Caldavo.Extended
{
    public static class MFlatPanning
    {
        static Camera cam;
        public static float UnitLength { get; private set; }
        public static float CenterPercent = 0;
        public static float DynamicDistanceFactor = 1;

        public static MHandle PlayFlat(this MObject target, Transform parent, float volume = 1, float inputParameter = -1)
        {
            var instance = MCoreLogic.Trigger(target, parent, volume, inputParameter);

            if (instance == null)
                return null;

            instance.SetPositioningOverride(UpdateFlatPosition, true);
            return new MHandle(instance).Play();
        }

        private static void UpdateFlatPosition(MInstance target, Vector3 position)
        {
            target.Handle.SetFlatPosition(position);
        }

        public static void SetFlatPosition(this MHandle target, Vector3 position)
        {
            float pan, distance;
            bool onScreen;
            GetAudioParameters(position, out pan, out distance, out onScreen);
            target.SetPanning(pan);
            target.SetDistance(distance);
        }

        static float lastUnitUpdate = -1;
        static Vector3 focus = default(Vector3);
        /// <param name="onScreen">Is on screen</param>
        public static void GetAudioParameters(Vector3 position, out float pan, out float distance, out bool onScreen)
        {
            if (cam == null)
                cam = Camera.main;

            var width = cam.pixelWidth;
            var height = cam.pixelHeight;
            var timestamp = MUtil.Timestamp();

            // The raycast is throttled: it runs on first use, and again only after more than 0.05
            // timestamp units have passed, so calls in between reuse the cached focus and
            // UnitLength.
            if (lastUnitUpdate < 0 || (lastUnitUpdate + 0.05f) < timestamp)
            {
                lastUnitUpdate = timestamp;
                RaycastHit hit;
                Physics.Raycast(cam.transform.position, cam.transform.forward, out hit);
                var hitpos = hit.point;
                // Distances are measured on screen from this point, where the camera looks.
                focus = hitpos;
                // UnitLength is the horizontal pixel span of one world unit along the camera's
                // right axis at the focus. If the focus projects to x=400 and one unit to its
                // right projects to x=450, UnitLength is 50.
                UnitLength = cam.WorldToScreenPoint(hitpos + cam.transform.right).x - cam.WorldToScreenPoint(hitpos).x;
            }

            var vp = (Vector2)cam.WorldToScreenPoint(position);
            var xp = Mathf.Lerp(0, 1, vp.x / width);
            var yp = Mathf.Lerp(0, 1, vp.y / height);
            // Maps xp from 0..1 to -1..1. With vp.x 960 on a 1280-pixel-wide screen, xp is 0.75
            // and px is 0.5.
            var px = xp * 2 - 1;

            if (MManager.Instance != null && MManager.Config != null && MManager.Config.FlatPanningDebth != null)
            {
                // The curve is evaluated on the magnitude and the sign is put back afterwards, so
                // the pan mirrors around screen center.
                if (px >= 0)
                    pan = MManager.Config.FlatPanningDebth.Evaluate(Mathf.Abs(px));
                else
                    pan = -MManager.Config.FlatPanningDebth.Evaluate(Mathf.Abs(px));
            }
            else
                pan = Mathf.Clamp(px, -1, 1);

            // Read from the screen point itself, as xp and yp are clamped to 0..1.
            onScreen = vp.x >= 0 && vp.x <= width && vp.y >= 0 && vp.y <= height;

            // Dividing by UnitLength expresses the on-screen gap in world units at the focus
            // depth. The Vector2 conversion drops screen depth. A 100-pixel gap with UnitLength 50
            // gives polardist 2.
            var polardist = Vector2.Distance(cam.WorldToScreenPoint(focus) / UnitLength, vp / UnitLength);
            distance = (polardist * (MManager.Config != null ? MManager.Config.DistanceFactor : 1));
            if (MManager.Config != null && MManager.Config.DynamicDistanceFactor)
                distance *= DynamicDistanceFactor;
        }
    }
}
