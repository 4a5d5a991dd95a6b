namespace System.Windows.Controls
{
    /// <summary>
    /// A size stored as "along" (direct) and "across" (indirect) the orientation. Horizontal keeps
    /// Width in direct, and Vertical keeps Height in direct.
    /// </summary>
    internal struct OrientedSize
    {
        private Orientation _orientation;

        // Storage for Direct/Indirect, Width/Height values.
        private double _direct;
        private double _indirect;



        ///<summary>
        /// Internal constructor, used when caller knows the orientation of the size.
        ///</summary>
        public OrientedSize(Orientation orientation)
            : this(orientation, 0, 0)
        {
        }

        ///<summary>
        /// Internal constructor, used when caller knows the orientation of the size, and size values.
        ///</summary>
        public OrientedSize(Orientation orientation, double width, double height)
        {
            _orientation = orientation;
            // Both fields must be assigned before the Width and Height setters can be called in a
            // struct constructor.
            _direct = 0; _indirect = 0;  // temporary to get around definite assignment error.
            Width = width;
            Height = height;
        }



        /// <summary>
        /// Orientation this size instance represents.
        /// </summary>
        public Orientation Orientation { get { return _orientation; } }

        //For one-dimensional use, if we need it
        public double Direct { get { return _direct; } set { _direct = value; } }
        /// <summary>
        /// Direct and Indirect share storage with Width and Height, so writing one changes the
        /// other.
        /// </summary>
        public double Indirect { get { return _indirect; } set { _indirect = value; } }

        /// <summary>
        /// Width dimension of this oriented size.
        /// </summary>
        public double Width
        {
            // For example, Vertical with Width 5 and Height 10 stores direct 10 and indirect 5.
            get { return (_orientation == Orientation.Horizontal) ? _direct : _indirect; }
            set
            {
                if (_orientation == Orientation.Horizontal) { _direct = value; }
                else { _indirect = value; }
            }
        }

        /// <summary>
        /// Height dimension of this oriented size.
        /// </summary>
        public double Height
        {
            get { return (_orientation == Orientation.Horizontal) ? _indirect : _direct; }
            set
            {
                if (_orientation == Orientation.Horizontal) { _indirect = value; }
                else { _direct = value; }
            }
        }
    }
}
