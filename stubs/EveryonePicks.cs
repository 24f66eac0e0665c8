// Stand-in for the EveryonePicks plugin, which is not on this machine: only PickBoard.Draw, whose
// layout the plugin rewrites. Its locals keep the slots of the plugin's build (icon width in 5, the
// 18 gap in 8) because this project is built unoptimised.
using UnityEngine;

namespace EveryonePicks
{
    public class PickBoard
    {
        public string[] picks = { "Pick 1", "Pick 2" };

        /// <summary>
        /// Draws the picks as a column of icons, the gap away from the left edge.
        /// </summary>
        public void Draw()
        {
            string[] names = picks;
            float top = 12f;
            float iconHeight = 48f;
            float spacing = 6f;
            float step = iconHeight + spacing;
            float iconWidth = 48f;
            float y = top;
            int i;
            float gap = 18f;
            for (i = 0; i < names.Length; i++)
            {
                GUI.Label(new Rect(gap, y, iconWidth, iconHeight), names[i]);
                y += step;
            }
        }
    }
}
