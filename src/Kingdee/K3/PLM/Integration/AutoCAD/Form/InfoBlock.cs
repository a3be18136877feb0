/*
 * Holds the settings and positions for one block placement or lookup, as plain mutable properties
 * with no logic. It stores a flag, a width and height, four integer values, a descending flag,
 * five points, an object id, a string and a scale factor. Each property is a direct get/set over
 * its backing field, with no validation or change notification. The only behavior is in the field
 * initializers, which set the defaults a caller sees before assigning anything.
 */
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;

namespace Kingdee.K3.PLM.Integration.AutoCAD.Form
{
    public class InfoBlock
    {
        #region define property



        /// <summary>
        /// Starts true, so a new instance reports HasInfo until a caller clears it.
        /// </summary>
        private bool _HasInfo = true;
        public bool HasInfo
        {
            get
            {
                return this._HasInfo;
            }
            set
            {
                this._HasInfo = value;
            }
        }

        /// <summary>
        /// Width and height start at -1.0 rather than 0. A caller can tell "never assigned" apart
        /// from a real size, since a real size is positive.
        /// </summary>
        private double _Width = -1.0;
        public double BomWidth
        {
            get
            {
                return this._Width;
            }
            set
            {
                this._Width = value;
            }
        }
        private double _Height = -1.0;
        public double BomHeight
        {
            get
            {
                return this._Height;
            }
            set
            {
                this._Height = value;
            }
        }
        /// <summary>
        /// The four line values start at 0. The setters accept any int, negative included, with no
        /// range check.
        /// </summary>
        private int _SecondLine = 0;
        public int SecondLine
        {
            get
            {
                return this._SecondLine;
            }
            set
            {
                this._SecondLine = value;
            }
        }
        private int _ThirdLine = 0;
        public int ThirdLine
        {
            get
            {
                return this._ThirdLine;
            }
            set
            {
                this._ThirdLine = value;
            }
        }
        private int _FourLine = 0;
        public int FourLine
        {
            get
            {
                return this._FourLine;
            }
            set
            {
                this._FourLine = value;
            }
        }
        private int _FiveLine = 0;
        public int FiveLine
        {
            get
            {
                return this._FiveLine;
            }
            set
            {
                this._FiveLine = value;
            }
        }

        /// <summary>
        /// Starts false, so the descending flag is off unless a caller turns it on.
        /// </summary>
        private bool _Descend = false;
        public bool Descend
        {
            get
            {
                return this._Descend;
            }
            set
            {
                this._Descend = value;
            }
        }
        /// <summary>
        /// Pos alone starts at the origin. Pos2 to Pos5 start at z = -1.
        /// </summary>
        private Point3d _pos = new Point3d(0, 0, 0);
        public Point3d Pos
        {
            get
            {
                return this._pos;
            }
            set
            {
                this._pos = value;
            }

        }
        /// <summary>
        /// A z of -1 on Pos2 to Pos5 separates these defaults from a point a caller placed at the
        /// origin. For example, (0,0,-1) means still default, while (0,0,0) is a real value.
        /// </summary>
        private Point3d _pos2 = new Point3d(0, 0, -1);
        public Point3d Pos2
        {
            get
            {
                return this._pos2;
            }
            set
            {
                this._pos2 = value;
            }

        }
        private Point3d _pos3 = new Point3d(0, 0, -1);
        public Point3d Pos3
        {
            get
            {
                return this._pos3;
            }
            set
            {
                this._pos3 = value;
            }

        }
        private Point3d _pos4 = new Point3d(0, 0, -1);
        public Point3d Pos4
        {
            get
            {
                return this._pos4;
            }
            set
            {
                this._pos4 = value;
            }

        }
        private Point3d _pos5 = new Point3d(0, 0, -1);
        public Point3d Pos5
        {
            get
            {
                return this._pos5;
            }
            set
            {
                this._pos5 = value;
            }

        }
        /// <summary>
        /// A default-constructed ObjectId refers to no database object until a real id is assigned.
        /// </summary>
        private ObjectId _HeaderObjectid = new ObjectId();
        public ObjectId HeaderObjectid
        {
            get
            {
                return _HeaderObjectid;
            }
            set
            {
                _HeaderObjectid = value;
            }
        }
        /// <summary>
        /// Starts as an empty string, not null, so callers can read it without a null check.
        /// </summary>
        private string _HeaderPaper = string.Empty;
        public string HeaderPaper
        {
            get
            {
                return _HeaderPaper;
            }
            set
            {
                _HeaderPaper = value;
            }
        }
        /// <summary>
        /// Scale defaults to 1.0. An unset instance therefore applies no scaling when multiplied
        /// in.
        /// </summary>
        private double _ScaleValue = 1.0;
        public double ScaleValue
        {
            get
            {
                return _ScaleValue;
            }
            set
            {
                _ScaleValue = value;
            }
        }
        #endregion
    }
}
