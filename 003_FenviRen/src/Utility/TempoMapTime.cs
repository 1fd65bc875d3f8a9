/*
 * Converts tick positions to milliseconds under a tempo map. BuildTempos turns web tempos into
 * tick-sorted entries that start no later than tick 0, and TickToMs sums each segment's duration
 * at its BPM.
 */
using System;
using System.Collections.Generic;

namespace FenviRen.Utility
{
    public static class TempoMapTime
    {
        /// <summary>
        /// 累積 tick をミリ秒に換算する。
        /// tempos は tick 昇順で渡すこと。
        /// </summary>
        public static double TickToMs(double targetTick, List<TempoEntry> tempos, double ppq)
        {
            // Before the first entry the tempo is 120 BPM. With ppq 480 and entries (0, 120) and
            // (960, 60), tick 1440 gives 1000 + 1000 = 2000 ms.
            double ms = 0;
            double prevTick = 0;
            double bpm = 120;
            foreach (var t in tempos)
            {
                if (t.Tick >= targetTick) break;
                ms += (t.Tick - prevTick) * (60000.0 / bpm / ppq);
                prevTick = t.Tick; bpm = t.Bpm;
            }
            ms += (targetTick - prevTick) * (60000.0 / bpm / ppq);
            return ms;
        }

        /// <summary>
        /// Web のテンポマップを tick と BPM の組に変換し、tick 昇順で返す。
        /// 
        /// 先頭 BPM と playTempo がともに正なら、playTempo / 先頭 BPM の比率で全体の BPM を換算する。
        /// 結果が空、または先頭が tick 0 でない時は、tick 0 に playTempo（無ければ 120）を挿入する。
        /// </summary>
        public static List<TempoEntry> BuildTempos(bool isTempoMapEnable, IList<WebTempo> tempoMap, double ppq, double playTempo)
        {
            var tempos = new List<TempoEntry>();
            if (isTempoMapEnable && tempoMap != null && tempoMap.Count > 0)
            {
                double webBase = tempoMap[0].Bpm;
                // A web map starting at 100 BPM and played at 120 scales every entry by 1.2, so a
                // 150 BPM section becomes 180.
                double scale = (webBase > 0 && playTempo > 0) ? playTempo / webBase : 1.0;
                foreach (var tm in tempoMap)
                {
                    if (tm.Bpm <= 0) continue; // 無効行はスキップ
                    tempos.Add(new TempoEntry { Tick = tm.QuarterPos * ppq, Bpm = tm.Bpm * scale });
                }
                tempos.Sort((a, b) => a.Tick.CompareTo(b.Tick));
            }
            if (tempos.Count == 0 || tempos[0].Tick > 0.001)
            {
                double b0 = playTempo > 0 ? playTempo : 120;
                tempos.Insert(0, new TempoEntry { Tick = 0, Bpm = b0 });
            }
            return tempos;
        }
    }
}
