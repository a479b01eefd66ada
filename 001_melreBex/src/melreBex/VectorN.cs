/*
 * Fixed-length mutable vectors of doubles, each backed by a private array that its constructors
 * copy, so no instance shares storage with the caller. Arithmetic operators, Max and Min build new
 * vectors, while the indexer and Normalize change the vector in place. Binary operations loop over
 * the first operand's length, so the second must be at least as long.
 */
using System;
using System.Linq;

namespace melreBex
{
    /// <summary>
    /// 任意次元の実数ベクトルを表現する
    /// </summary>
    public class VectorN : IEquatable<VectorN>
    {
        /// <summary>
        /// Its length is fixed at construction; no member resizes it.
        /// </summary>
        private double[] _data;

        /// <summary>
        /// ベクトルの要素数
        /// </summary>
        public int Dim
        {
            get { return _data.Length; }
        }

        /// <summary>
        /// ベクトルの要素へのアクセス
        /// </summary>
        public double this[int i]
        {
            get { return _data[i]; }
            set { _data[i] = value; }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="n">要素数</param>
        public VectorN(int n)
        {
            // Elements start at 0.0.
            _data = new double[n];
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="data">要素</param>
        public VectorN(double[] data)
        {
            // The copy means later writes to the caller's array do not reach this vector.
            _data = (double[])data.Clone();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="p">ベクトルデータ（複製される）</param>
        public VectorN(VectorN p)
        {
            _data = (double[])p._data.Clone();
        }

        /// <summary>
        /// 複製を作る
        /// </summary>
        public VectorN Clone()
        {
            // The constructor copies _data, so the result is independent of this instance.
            return new VectorN(_data);
        }
        /// <summary>
        /// 内積を計算する
        /// </summary>
        public double Dot(VectorN v)
        {
            double total = 0;
            // Loops over this vector's length: a shorter v throws IndexOutOfRangeException, and
            // extra elements of a longer v are ignored.
            for (int i = 0; i < Dim; i++)
                total += this[i] * v[i];
            return total;
        }
        /// <summary>
        /// ベクトルの長さ
        /// </summary>
        public double Length()
        {
            // This is the root mean square, not the Euclidean norm: for [3, 4] it gives sqrt(12.5)
            // ≈ 3.54, not 5.
            return Math.Sqrt(LengthSquare());
        }
        /// <summary>
        /// ベクトルの長さの２乗（要素数で割った値）
        /// </summary>
        public double LengthSquare()
        {
            double total = 0.0;
            foreach (double x in _data)
                total += x * x;
            // Divides the sum of squares by the element count, e.g. [3, 4] gives 25 / 2 = 12.5.
            // With Dim 0 this is 0.0 / 0, which is NaN.
            return total / Dim;
        }
        /// <summary>
        /// 正規化する
        /// </summary>
        public void Normalize()
        {
            // Dividing by the RMS length makes the mean square 1, so [3, 4] becomes about [0.85,
            // 1.13]. A zero vector yields NaN elements.
            double l = Length();
            for (int i = 0; i < Dim; i++)
                this[i] /= l;
        }

        /// <summary>
        /// 文字列出力
        /// </summary>
        public override string ToString()
        {
            // Reads element 0 unconditionally, so a zero-length vector throws here.
            string str = "[ " + this[0];
            for (int n = 1; n < Dim; n++)
                str += ", " + this[n];
            return str + " ]";
        }

        /// <summary>
        /// 各次元の最大値を取ったベクトルを作る
        /// </summary>
        public static VectorN Max(VectorN v1, VectorN v2)
        {
            VectorN v = new VectorN(v1.Dim);
            // Dim comes from v1 only; v2 must have at least as many elements.
            for (int n = 0; n < v1.Dim; n++)
                v[n] = Math.Max(v1[n], v2[n]);
            return v;
        }
        /// <summary>
        /// 各次元の最小値を取ったベクトルを作る
        /// </summary>
        public static VectorN Min(VectorN v1, VectorN v2)
        {
            VectorN v = new VectorN(v1.Dim);
            for (int n = 0; n < v1.Dim; n++)
                v[n] = Math.Min(v1[n], v2[n]);
            return v;
        }

        /// <summary>
        /// 一致判定
        /// </summary>
        public bool Equals(VectorN v)
        {
            // Only this vector's first Dim elements are compared, and a NaN element never compares
            // equal.
            for (int n = 0; n < Dim; n++)
                if (this[n] != v[n])
                    return false;
            return true;
        }

        /// <summary>
        /// ベクトル和
        /// </summary>
        public static VectorN operator +(VectorN v1, VectorN v2)
        {
            VectorN v = new VectorN(v1.Dim);
            for (int n = 0; n < v1.Dim; n++)
                v[n] = v1[n] + v2[n];
            return v;
        }

        /// <summary>
        /// ベクトル差
        /// </summary>
        public static VectorN operator -(VectorN v1, VectorN v2)
        {
            VectorN v = new VectorN(v1.Dim);
            for (int n = 0; n < v1.Dim; n++)
                v[n] = v1[n] - v2[n];
            return v;
        }

        /// <summary>
        /// スカラー倍
        /// </summary>
        public static VectorN operator *(VectorN v, double s)
        {
            // The two multiplication operators give the same result, so scalar order does not
            // matter.
            VectorN nv = new VectorN(v.Dim);
            for (int n = 0; n < v.Dim; n++)
                nv[n] = v[n] * s;
            return nv;
        }

        /// <summary>
        /// スカラー倍
        /// </summary>
        public static VectorN operator *(double s, VectorN v)
        {
            VectorN nv = new VectorN(v.Dim);
            for (int n = 0; n < v.Dim; n++)
                nv[n] = v[n] * s;
            return nv;
        }

        /// <summary>
        /// スカラー除算
        /// </summary>
        public static VectorN operator /(VectorN v, double s)
        {
            VectorN nv = new VectorN(v.Dim);
            // Division by 0.0 gives infinities or NaN rather than throwing.
            for (int n = 0; n < v.Dim; n++)
                nv[n] = v[n] / s;
            return nv;
        }
    }
}
