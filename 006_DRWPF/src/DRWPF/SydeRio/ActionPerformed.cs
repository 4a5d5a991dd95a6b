/*
 * Records a performed action as a key, its values and the object acted on, stored in a mutable
 * tuple, with an optional delegate that undoes it.
 */
using System;




namespace DRWPF.SydeRio {
    internal class ActionPerformed<TKey, TActVals, TTypeActedOn> : TupleMutable<TKey, TActVals, TTypeActedOn> {
		private Action<TTypeActedOn, TActVals> undoAction;

		public TActVals ActionValues {
            get { return this.Item2; }
            set { this.Item2 = value; }
        }
        public TKey Key {
            get { return this.Item1; }
            set { this.Item1 = value; }
        }
        public TTypeActedOn ActedOn {
            get { return this.Item3; }
            set { this.Item3 = value; }
        }



		internal ActionPerformed(TKey key, TActVals actionValues, TTypeActedOn actedOn) : base(key, actionValues, actedOn) { }
		internal ActionPerformed(TKey key, TActVals actionValues, TTypeActedOn actedOn, Action<TTypeActedOn, TActVals> howToUndo)
			: base(key, actionValues, actedOn) {
			undoAction = howToUndo;
		}


		/// <summary>
		/// Does nothing if built without howToUndo. It passes the current ActedOn and ActionValues,
		/// so any changes made through the setters reach the undo.
		/// </summary>
		internal void Undo() {
			if (undoAction != null) {
				undoAction(ActedOn, ActionValues);
			}
		}
	}
}
