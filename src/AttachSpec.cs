/*
 * Groups prefab, variant, bone, position, rotation and scale into one struct that is copied by
 * value.
 */
using UnityEngine;

namespace ValheimArmory
{
    public struct AttachSpec
    {
        public char kind;
        public string prefab;
        public int variant;
        public string bone;
        public Vector3 pos, rot;
        public float scale;
    }
}
