/*
 * Holds one speed dial entry with number, label and index, all kept as strings.
 */
namespace AXLAPI
{
    public class SpeedDial
    {
        public string dirn;
        public string label;
		public string index;

        /// <summary>
        /// Leaves dirn, label and index null until set.
        /// </summary>
        public SpeedDial()
        {
			
        }

        public SpeedDial(string dirn, string label, string index)
        {
            this.dirn = dirn;
            this.label = label;
            this.index = index;
        }
    }
}
