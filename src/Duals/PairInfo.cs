/*
 * Declares Half, one stored half of a pair as PairCore writes and reads it, and PairInfo, the
 * pair rebuilt from a carrier's custom data and cached per carrier.
 */
using System.Collections.Generic;

namespace ValheimArmory.Duals
{
    // Fields, not properties: PairCore hands some of them on by out.
    internal sealed class Half
    {
        internal string Prefab, CrName;
        internal int Q, Var, WL;
        internal float Dur;
        internal Dictionary<string, string> Cd;
        internal long CrId;
    }

    internal sealed class PairInfo
    {
        internal Half R, L;
        internal ItemDrop.ItemData RI, LI;
        internal string Sig, Preset;
    }
}
