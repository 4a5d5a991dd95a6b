/*
 * Holds a float interval; Length is To minus From, so 2 to 5 gives 3, and it turns negative when
 * To is below From.
 */
using System.Linq;

namespace DRWPF.SydeRio
{
	public class Pair_Range_float
	{
		public float From, To;
		public Pair_Range_float() { }
		public Pair_Range_float(float from, float to)
		{
			From = from;
			To = to;
		}

		#region other effective properties & methods

		public float Length
		{
			get { return To - From; }
		}
		#endregion
	}

}
