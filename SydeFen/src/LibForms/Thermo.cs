/*
 * Converts a temperature in °C to a thermocouple EMF for the K, J and T types by evaluating
 * power-series coefficient tables. EMF checks the range first, then hands off to a per-type
 * function. That function picks a table by the temperature's sign, and for J also by whether it
 * exceeds 760. Poly then evaluates the chosen table.
 */
using System;

namespace LibForms
{
	public static class Thermo
	{
		//──────────────────────────── 계수표 ───────────────────────────────
		// K-type (단위: °C → EMF[µV])
		static readonly double[] K_cNeg =
		{
			0.0000000000E+00, 3.9450128025E+01, 2.3622373598E-02, -3.2858906784E-04,
		   -4.9904828777E-06, -6.7509059173E-08, -5.7410327428E-10, -3.1088872894E-12,
		   -1.0451609365E-14, -1.9889266878E-17, -1.6322697486E-20
		};
		/// <summary>
		/// Used for t &gt;= 0, together with the exponential term that K_EMF adds.
		/// </summary>
		static readonly double[] K_cPos =
		{
		   -1.7600413686E+01, 3.8921204975E+01, 1.8558770032E-02, -9.9457592874E-05,
			3.1840945719E-07, -5.6072844889E-10, 5.6075059059E-13, -3.2020720003E-16,
			9.7151147152E-20, -1.2104721275E-23
		};
		/// <summary>
		/// Both constants are used only in the extra term that K_EMF adds for t &gt;= 0.
		/// </summary>
		const double K_alpha0 = 1.185976E+02;
		const double K_alpha1 = -1.183432E-04;

		// J-type (°C → EMF[µV]): one table from -210 to 760 °C, another from 760 to 1200 °C
		static readonly double[] J_cNeg =
		{
			0.0000000000E+00, 5.0381187815E+01, 3.0475836930E-02, -8.5681065720E-05, 1.3228195295E-07,
			-1.7052958337E-10, 2.0948090697E-13, -1.2538395336E-16, 1.5631725697E-20
		};
		/// <summary>
		/// This is the same array instance as J_cNeg, so J uses one polynomial from its lower limit
		/// up to 760 °C.
		/// </summary>
		static readonly double[] J_cPos1 = J_cNeg;
		static readonly double[] J_cPos2 =
		{
		   2.9645625681E+05, -1.4976127786E+03, 3.1787103924E+00, -3.1847686701E-03,
			1.5720819004E-06, -3.0691369056E-10
		};

		// T-type
		static readonly double[] T_cNeg =
		{
			0.000000E+00, 3.8748106364E+01, 4.4194434347E-02, 1.1844323105E-04,
			2.0032973554E-05, 9.0138019559E-07, 2.2651156593E-08, 3.6071154205E-10,
			3.8493939883E-12, 2.8213521925E-14, 1.4251594779E-16, 4.8768662286E-19,
			1.0795539270E-21, 1.3945027062E-24, 7.9795153927E-28
		};
		static readonly double[] T_cPos =
		{
			0.000000E+00, 3.8748106364E+01, 3.3292227880E-02, 2.0618243404E-04,
		   -2.1882256846E-06, 1.0996880928E-08, -3.0815758772E-11, 4.5479135290E-14,
		   -2.7512901673E-17
		};

		//──────────────────────────  공용 메서드  ──────────────────────────
		static double Poly(double t, double[] c)
		{
			double a = 0;
			// Horner's rule from the highest index down, so c[i] multiplies t^i. For example, c =
			// {1,2,3} and t = 2 give 3, then 8, then 17 = 1 + 2·2 + 3·4. An empty table yields 0.
			for (int i = c.Length - 1; i >= 0; i--)
				a = a * t + c[i];
			return a;
		}

		public static bool IsInRange(FormThermoCouple.TcType type, double tC)
		{
			switch (type)
			{
				case FormThermoCouple.TcType.K: return tC >= -270 && tC <= 1372;
				case FormThermoCouple.TcType.J: return tC >= -210 && tC <= 1200;
				case FormThermoCouple.TcType.T: return tC >= -270 && tC <= 400;
				// Unknown types count as out of range, so EMF throws ArgumentOutOfRangeException
				// for them before reaching its own default.
				default: return false;
			}
		}

		/// <summary>절점온도(°C) → EMF</summary>
		public static double EMF(FormThermoCouple.TcType type, double tC)
		{
			// NaN fails every comparison in IsInRange, so it is rejected here too.
			if (!IsInRange(type, tC))
				throw new ArgumentOutOfRangeException(nameof(tC),
													 $"{type}: 유효범위 밖 ({tC}°C)");
			switch (type)
			{
				case FormThermoCouple.TcType.K: return K_EMF(tC);
				case FormThermoCouple.TcType.J: return J_EMF(tC);
				case FormThermoCouple.TcType.T: return T_EMF(tC);
				default: throw new NotSupportedException("미구현 Type");
			}
		}

		//──────────── 개별 계열 ────────────
		static double K_EMF(double t)
		{
			if (t < 0)
				return Poly(t, K_cNeg);
			return Poly(t, K_cPos)
				 + K_alpha0 * Math.Exp(K_alpha1 * Math.Pow(t - 126.9686, 2));
		}

		static double J_EMF(double t)
		{
			if (t < 0) return Poly(t, J_cNeg);
			// Exactly 760 °C still uses the lower table.
			if (t <= 760) return Poly(t, J_cPos1);
			return Poly(t, J_cPos2);
		}

		static double T_EMF(double t)
		{
			return t < 0 ? Poly(t, T_cNeg) : Poly(t, T_cPos);
		}
	}
}
