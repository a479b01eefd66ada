using System;
using System.Diagnostics.Contracts;

namespace melreBex
{
    public class RoomHyp
    {
        public int type;
        public Box2 box;
        public Point2[] cornerhandler = new Point2[2];//quad1, quad2
        public Point2[] corner = new Point2[4];//first one is quad3 pt0, second one is in the opposite quad; third is symm to the first, fourth is symm to the second; 
    }

    public class CuboidHyp
    {
        public Junc3[] junc3 = new Junc3[8];
        public CuboidHyp() { }
        public CuboidHyp(Junc3[] pts)
        {
            if (pts.Length != 8)
                throw new ArgumentException();
            junc3 = pts;
        }
    }
    public class Junc3
    {
        public Point2 point;
        public int type;//0, 1, 2
        public int regionid;//0-7
        public Junc3(Point2 p, int typ, int rid)
        {
            point = p;
            type = typ;
            regionid = rid;
        }
    }
    //For detecting structural drawings
    public class Box2
    {
        public Quad quad1, quad2, quad3;
        public Box2() { }
        public Box2(Quad q1, Quad q2, Quad q3)
        {
            quad1 = q1;
            quad2 = q2;
            quad3 = q3;
        }
    }
}
