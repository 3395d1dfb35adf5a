// Stand-in for Unity: Matrix4x4, a 4x4 transform matrix acting on column vectors (m[row, column]).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 4x4 matrix with fields mRC (row R, column C). Points are column vectors: M * v, and
    /// A * B applies B first. Index [i] runs down the columns (i = row + column * 4).
    /// </summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }

        /// <summary>Elements in column order: 0..3 is the first column.</summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public Vector4 GetColumn(int index)
        {
            return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        }

        public Vector4 GetRow(int index)
        {
            return new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);
        }

        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x;
            this[1, index] = column.y;
            this[2, index] = column.z;
            this[3, index] = column.w;
        }

        public void SetRow(int index, Vector4 row)
        {
            this[index, 0] = row.x;
            this[index, 1] = row.y;
            this[index, 2] = row.z;
            this[index, 3] = row.w;
        }

        /// <summary>Translation, then rotation, then scale applied to a point: T * R * S.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 r = Rotate(q);
            Matrix4x4 m = new Matrix4x4();
            m.m00 = r.m00 * s.x; m.m01 = r.m01 * s.y; m.m02 = r.m02 * s.z; m.m03 = pos.x;
            m.m10 = r.m10 * s.x; m.m11 = r.m11 * s.y; m.m12 = r.m12 * s.z; m.m13 = pos.y;
            m.m20 = r.m20 * s.x; m.m21 = r.m21 * s.y; m.m22 = r.m22 * s.z; m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            this = TRS(pos, q, s);
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m03 = vector.x;
            m.m13 = vector.y;
            m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 vector)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = vector.x;
            m.m11 = vector.y;
            m.m22 = vector.z;
            m.m33 = 1f;
            return m;
        }

        /// <summary>The rotation matrix of q (q need not be unit length).</summary>
        public static Matrix4x4 Rotate(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            float s = n > 0f ? 2f / n : 0f;
            float xx = q.x * q.x * s, yy = q.y * q.y * s, zz = q.z * q.z * s;
            float xy = q.x * q.y * s, xz = q.x * q.z * s, yz = q.y * q.z * s;
            float wx = q.w * q.x * s, wy = q.w * q.y * s, wz = q.w * q.z * s;
            Matrix4x4 m = new Matrix4x4();
            m.m00 = 1f - (yy + zz); m.m01 = xy - wz; m.m02 = xz + wy;
            m.m10 = xy + wz; m.m11 = 1f - (xx + zz); m.m12 = yz - wx;
            m.m20 = xz - wy; m.m21 = yz + wx; m.m22 = 1f - (xx + yy);
            m.m33 = 1f;
            return m;
        }

        /// <summary>An OpenGL-style perspective projection (fov in degrees, vertical).</summary>
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            Matrix4x4 m = new Matrix4x4();
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = (zFar + zNear) / (zNear - zFar);
            m.m23 = 2f * zFar * zNear / (zNear - zFar);
            m.m32 = -1f;
            return m;
        }

        /// <summary>An OpenGL-style orthographic projection of the given box.</summary>
        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            Matrix4x4 m = identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (zFar - zNear);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(zFar + zNear) / (zFar - zNear);
            return m;
        }

        public Matrix4x4 transpose
        {
            get
            {
                Matrix4x4 t = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        t[r, c] = this[c, r];
                    }
                }
                return t;
            }
        }

        public static Matrix4x4 Transpose(Matrix4x4 m)
        {
            return m.transpose;
        }

        /// <summary>The inverse matrix; the zero matrix when this one cannot be inverted.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // a{i} holds element (i % 4, i / 4); cofactor expansion into inv{i}.
                double a0 = m00;
                double a1 = m10;
                double a2 = m20;
                double a3 = m30;
                double a4 = m01;
                double a5 = m11;
                double a6 = m21;
                double a7 = m31;
                double a8 = m02;
                double a9 = m12;
                double a10 = m22;
                double a11 = m32;
                double a12 = m03;
                double a13 = m13;
                double a14 = m23;
                double a15 = m33;
                double inv0 = a5 * a10 * a15 - a5 * a14 * a11 - a6 * a9 * a15 + a6 * a13 * a11 + a7 * a9 * a14 - a7 * a13 * a10;
                double inv1 = -a1 * a10 * a15 + a1 * a14 * a11 + a2 * a9 * a15 - a2 * a13 * a11 - a3 * a9 * a14 + a3 * a13 * a10;
                double inv2 = a1 * a6 * a15 - a1 * a14 * a7 - a2 * a5 * a15 + a2 * a13 * a7 + a3 * a5 * a14 - a3 * a13 * a6;
                double inv3 = -a1 * a6 * a11 + a1 * a10 * a7 + a2 * a5 * a11 - a2 * a9 * a7 - a3 * a5 * a10 + a3 * a9 * a6;
                double inv4 = -a4 * a10 * a15 + a4 * a14 * a11 + a6 * a8 * a15 - a6 * a12 * a11 - a7 * a8 * a14 + a7 * a12 * a10;
                double inv5 = a0 * a10 * a15 - a0 * a14 * a11 - a2 * a8 * a15 + a2 * a12 * a11 + a3 * a8 * a14 - a3 * a12 * a10;
                double inv6 = -a0 * a6 * a15 + a0 * a14 * a7 + a2 * a4 * a15 - a2 * a12 * a7 - a3 * a4 * a14 + a3 * a12 * a6;
                double inv7 = a0 * a6 * a11 - a0 * a10 * a7 - a2 * a4 * a11 + a2 * a8 * a7 + a3 * a4 * a10 - a3 * a8 * a6;
                double inv8 = a4 * a9 * a15 - a4 * a13 * a11 - a5 * a8 * a15 + a5 * a12 * a11 + a7 * a8 * a13 - a7 * a12 * a9;
                double inv9 = -a0 * a9 * a15 + a0 * a13 * a11 + a1 * a8 * a15 - a1 * a12 * a11 - a3 * a8 * a13 + a3 * a12 * a9;
                double inv10 = a0 * a5 * a15 - a0 * a13 * a7 - a1 * a4 * a15 + a1 * a12 * a7 + a3 * a4 * a13 - a3 * a12 * a5;
                double inv11 = -a0 * a5 * a11 + a0 * a9 * a7 + a1 * a4 * a11 - a1 * a8 * a7 - a3 * a4 * a9 + a3 * a8 * a5;
                double inv12 = -a4 * a9 * a14 + a4 * a13 * a10 + a5 * a8 * a14 - a5 * a12 * a10 - a6 * a8 * a13 + a6 * a12 * a9;
                double inv13 = a0 * a9 * a14 - a0 * a13 * a10 - a1 * a8 * a14 + a1 * a12 * a10 + a2 * a8 * a13 - a2 * a12 * a9;
                double inv14 = -a0 * a5 * a14 + a0 * a13 * a6 + a1 * a4 * a14 - a1 * a12 * a6 - a2 * a4 * a13 + a2 * a12 * a5;
                double inv15 = a0 * a5 * a10 - a0 * a9 * a6 - a1 * a4 * a10 + a1 * a8 * a6 + a2 * a4 * a9 - a2 * a8 * a5;
                // The determinant is computed here only to build the inverse. Unlike Unity's
                // Matrix4x4, this stub has no public determinant property, and it also has no
                // isIdentity, LookAt or Frustum members.
                double det = a0 * inv0 + a1 * inv4 + a2 * inv8 + a3 * inv12;
                Matrix4x4 result = new Matrix4x4();
                if (det == 0.0)
                {
                    return result;
                }
                double d = 1.0 / det;
                result.m00 = (float)(inv0 * d);
                result.m10 = (float)(inv1 * d);
                result.m20 = (float)(inv2 * d);
                result.m30 = (float)(inv3 * d);
                result.m01 = (float)(inv4 * d);
                result.m11 = (float)(inv5 * d);
                result.m21 = (float)(inv6 * d);
                result.m31 = (float)(inv7 * d);
                result.m02 = (float)(inv8 * d);
                result.m12 = (float)(inv9 * d);
                result.m22 = (float)(inv10 * d);
                result.m32 = (float)(inv11 * d);
                result.m03 = (float)(inv12 * d);
                result.m13 = (float)(inv13 * d);
                result.m23 = (float)(inv14 * d);
                result.m33 = (float)(inv15 * d);
                return result;
            }
        }

        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            return m.inverse;
        }

        /// <summary>The rotation part, assuming the matrix is rotation and scale without shear.</summary>
        public Quaternion rotation
        {
            get
            {
                Vector3 c0 = new Vector3(m00, m10, m20).normalized;
                Vector3 c1 = new Vector3(m01, m11, m21).normalized;
                Vector3 c2 = new Vector3(m02, m12, m22).normalized;
                if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0f)
                {
                    c0 = -c0;
                }
                return Quaternion.FromBasis(c0, c1, c2);
            }
        }

        /// <summary>The lengths of the first three columns, the first negated when the matrix mirrors.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 c0 = new Vector3(m00, m10, m20);
                Vector3 c1 = new Vector3(m01, m11, m21);
                Vector3 c2 = new Vector3(m02, m12, m22);
                float sx = c0.magnitude;
                if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0f)
                {
                    sx = -sx;
                }
                return new Vector3(sx, c1.magnitude, c2.magnitude);
            }
        }

        /// <summary>Transforms a point with the full matrix, dividing by the resulting w.</summary>
        public Vector3 MultiplyPoint(Vector3 point)
        {
            float x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            float y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            float z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            float w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
            w = 1f / w;
            return new Vector3(x * w, y * w, z * w);
        }

        /// <summary>Transforms a point by the upper 3x4 part (an affine transform, no divide).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        /// <summary>Transforms a direction by the upper 3x3 part (no translation).</summary>
        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        /// <summary>The matrix that applies rhs first, then lhs.</summary>
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            Matrix4x4 m;
            m.m00 = lhs.m00 * rhs.m00 + lhs.m01 * rhs.m10 + lhs.m02 * rhs.m20 + lhs.m03 * rhs.m30;
            m.m01 = lhs.m00 * rhs.m01 + lhs.m01 * rhs.m11 + lhs.m02 * rhs.m21 + lhs.m03 * rhs.m31;
            m.m02 = lhs.m00 * rhs.m02 + lhs.m01 * rhs.m12 + lhs.m02 * rhs.m22 + lhs.m03 * rhs.m32;
            m.m03 = lhs.m00 * rhs.m03 + lhs.m01 * rhs.m13 + lhs.m02 * rhs.m23 + lhs.m03 * rhs.m33;
            m.m10 = lhs.m10 * rhs.m00 + lhs.m11 * rhs.m10 + lhs.m12 * rhs.m20 + lhs.m13 * rhs.m30;
            m.m11 = lhs.m10 * rhs.m01 + lhs.m11 * rhs.m11 + lhs.m12 * rhs.m21 + lhs.m13 * rhs.m31;
            m.m12 = lhs.m10 * rhs.m02 + lhs.m11 * rhs.m12 + lhs.m12 * rhs.m22 + lhs.m13 * rhs.m32;
            m.m13 = lhs.m10 * rhs.m03 + lhs.m11 * rhs.m13 + lhs.m12 * rhs.m23 + lhs.m13 * rhs.m33;
            m.m20 = lhs.m20 * rhs.m00 + lhs.m21 * rhs.m10 + lhs.m22 * rhs.m20 + lhs.m23 * rhs.m30;
            m.m21 = lhs.m20 * rhs.m01 + lhs.m21 * rhs.m11 + lhs.m22 * rhs.m21 + lhs.m23 * rhs.m31;
            m.m22 = lhs.m20 * rhs.m02 + lhs.m21 * rhs.m12 + lhs.m22 * rhs.m22 + lhs.m23 * rhs.m32;
            m.m23 = lhs.m20 * rhs.m03 + lhs.m21 * rhs.m13 + lhs.m22 * rhs.m23 + lhs.m23 * rhs.m33;
            m.m30 = lhs.m30 * rhs.m00 + lhs.m31 * rhs.m10 + lhs.m32 * rhs.m20 + lhs.m33 * rhs.m30;
            m.m31 = lhs.m30 * rhs.m01 + lhs.m31 * rhs.m11 + lhs.m32 * rhs.m21 + lhs.m33 * rhs.m31;
            m.m32 = lhs.m30 * rhs.m02 + lhs.m31 * rhs.m12 + lhs.m32 * rhs.m22 + lhs.m33 * rhs.m32;
            m.m33 = lhs.m30 * rhs.m03 + lhs.m31 * rhs.m13 + lhs.m32 * rhs.m23 + lhs.m33 * rhs.m33;
            return m;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
        {
            return new Vector4(
                lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
                lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
                lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
                lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
        }

        /// <summary>True when every column is == (approximately equal, as Vector4 ==).</summary>
        public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            return lhs.GetColumn(0) == rhs.GetColumn(0) && lhs.GetColumn(1) == rhs.GetColumn(1)
                && lhs.GetColumn(2) == rhs.GetColumn(2) && lhs.GetColumn(3) == rhs.GetColumn(3);
        }

        public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Matrix4x4 other)
        {
            return m00.Equals(other.m00) && m10.Equals(other.m10) && m20.Equals(other.m20) && m30.Equals(other.m30)
                && m01.Equals(other.m01) && m11.Equals(other.m11) && m21.Equals(other.m21) && m31.Equals(other.m31)
                && m02.Equals(other.m02) && m12.Equals(other.m12) && m22.Equals(other.m22) && m32.Equals(other.m32)
                && m03.Equals(other.m03) && m13.Equals(other.m13) && m23.Equals(other.m23) && m33.Equals(other.m33);
        }

        public override bool Equals(object other)
        {
            return other is Matrix4x4 m && Equals(m);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
        }

        /// <summary>Four rows of five-decimal numbers separated by tabs.</summary>
        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            string text = "";
            for (int r = 0; r < 4; r++)
            {
                text += this[r, 0].ToString("F5", c) + "\t" + this[r, 1].ToString("F5", c) + "\t"
                    + this[r, 2].ToString("F5", c) + "\t" + this[r, 3].ToString("F5", c) + "\n";
            }
            return text;
        }
    }
}
