/*
 * Records asset keys in the order they are first added, each with the seconds elapsed since
 * mBeginTime on the real-time clock, and writes them out as key|time lines. AddKey ignores a key
 * already present, found by a linear FindKey scan, so each key keeps its first timestamp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVELIA
{
    public class AssetRecordList
    {
        public static Info commonParser = new Info();
        public class Info
        {
            public string key = "";
            public float time = 0;
        }

        List<Info> mKeyList = new List<Info>();
        string mSceneName;
        bool mBegin = false;

        float mBeginTime = 0;

        public void AddKey(string key)
        {
            if (FindKey(key) == null)
            {
                Info v = new Info();
                v.key = key;
                v.time = Time.realtimeSinceStartup - mBeginTime;
                mKeyList.Add(v);
            }
        }

        public Info FindKey(string key)
        {
            foreach (var info in mKeyList)
            {
                if (info.key == key)
                {
                    return info;
                }
            }
            return null;
        }

        public void SaveLoadedStreamName()
        {
            // The file goes to Bundles/script/bundles/room_assets_list/ under Application.dataPath
            // and is named after mSceneName. WriteAllLines replaces any earlier file and needs the
            // folder to exist already.
            string filename = string.Format("{0}/Bundles/script/bundles/room_assets_list/{1}.txt", Application.dataPath, mSceneName);
            List<string> lines = new List<string>();
            foreach (var v in mKeyList)
            {
                lines.Add(v.key + "|" + v.time.ToString());
            }
            System.IO.File.WriteAllLines(filename, lines.ToArray());
        }

        public static float preloadTime = 10f;
    }
}
