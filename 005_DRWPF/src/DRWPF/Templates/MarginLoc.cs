/*
 * Holds one integer margin position kept inside a min–max range, along with the side it belongs
 * to. Changing either bound runs the Value setter again, so the stored value is reclamped into the
 * new range. Scale multiplies the bounds and the value together. The operators and the implicit
 * conversion let the position stand in directly for its int value in arithmetic.
 */
using System;
using System.Windows;
using DRWPF.SydeRio;
using DRWPF.ControlLibrary;

namespace DRWPF.Templates
{
    public class MarginLoc : IDeepCloneable
    {
        internal Side side;

        int _maxValue;
        int _minValue;
        int _value;

        internal int MaxValue
        {
            get => _maxValue;
            set
            {
                // The maximum is never allowed below the current minimum. With min 10, max 40 and
                // value 30, setting MaxValue to 5 stores 10, and the value is reclamped to 10.
                _maxValue = Math.Max(this.MinValue, value);
                this.Value = this.Value;
            }
        }
        internal int MinValue
        {
            get => _minValue;
            set
            {
                // In the same way, the minimum cannot rise above the maximum, and the value is
                // reclamped against the new bound.
                _minValue = Math.Min(MaxValue, value);
                this.Value = this.Value;
            }
        }

        public int Value
        {
            get => _value;
            set
            {
                // Clamps into [MinValue, MaxValue]: with a range of 10 to 40, setting 50 stores 40
                // and setting 3 stores 10.
                var s = Math.Min(Math.Max(value, MinValue), MaxValue);
                _value = s;
            }
        }

        internal MarginLoc(int min, int max, int value, Side mSide)
        {
            this._minValue = min;
            this._maxValue = max;
            _value = Math.Max(min, value);
            this.side = mSide;
        }


        public void Scale(float scaleBy)
        {
            // Value is scaled from its value before the range changes, so it is clamped only once.
            // With min 10, max 40, value 30 and a scale of 0.5, max becomes 20, min becomes 5, and
            // value becomes 15.
            var scaledValue = (int)Math.Round(scaleBy * Value);
            MaxValue = (int)Math.Round(scaleBy * MaxValue);
            MinValue = (int)Math.Round(scaleBy * MinValue);
            Value = scaledValue;
        }

        public IDeepCloneable DeepClone()
        {
            return (MarginLoc)MemberwiseClone(); //No extra work required to deep clone.
        }

        public static int operator +(MarginLoc a, MarginLoc b)
        {
            return a.Value + b.Value; 
        }
        public static int operator +(MarginLoc a, int b)
        {
            return a.Value + b;
        }
        public static int operator +(int b, MarginLoc a)
        {
            return a.Value + b;
        }
        
        public static int operator -(MarginLoc a, MarginLoc b)
        {
            return a.Value - b.Value;
        }
        public static int operator -(MarginLoc a, int b)
        {
            return a.Value - b;
        }
        public static int operator -(int b, MarginLoc a)
        {
            return b - a.Value;
        }
        public static implicit operator int(MarginLoc a)
        {
            return a.Value;
        }
    }
}
