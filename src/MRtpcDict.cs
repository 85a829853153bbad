/*
 * A dictionary type whose most recently constructed instance is exposed through Instance. Its
 * static accessors bypass the dictionary and forward values by hash to MRtpcManager.
 */
using System.Collections.Generic;

namespace Caldavo
{
    public class MRtpcDict : Dictionary<int, float>
    {
        private static MRtpcDict _instance;
        public static MRtpcDict Instance
        {
            get
            {
                return _instance;
            }
        }

        public MRtpcDict()
        {
            _instance = this;
        }

        public static float GetValue(int hash)
        {
            return MRtpcManager.GetRtpc(hash);
        }

        public static void SetValue(int hash, float value)
        {
            MRtpcManager.SetRtpc(hash, value);
        }
    }
}
