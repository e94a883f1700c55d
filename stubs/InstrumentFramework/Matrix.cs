// Stand-in for the instrument framework's Matrix, written for this project from its callers: only
// the members CalTable calls, with the algebra handed on to MathNet.Numerics.
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace Agilent.TMFramework
{
	public class Matrix
	{
		private Matrix<Complex> m_values;

		public Matrix(int rows, int columns)
			: this(Matrix<Complex>.Build.Dense(rows, columns))
		{
		}

		private Matrix(Matrix<Complex> values)
		{
			m_values = values;
		}

		public Complex this[int row, int column]
		{
			get { return m_values[row, column]; }
			set { m_values[row, column] = value; }
		}

		public static Matrix operator *(Matrix left, Matrix right)
		{
			return new Matrix(left.m_values * right.m_values);
		}

		public Matrix Transpose()
		{
			return new Matrix(m_values.Transpose());
		}

		public Matrix Inverse()
		{
			return new Matrix(m_values.Inverse());
		}
	}
}
