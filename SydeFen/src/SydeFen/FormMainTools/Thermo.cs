/*
 * Converts a thermocouple temperature in °C to EMF in µV for types K, J and T by evaluating
 * piecewise polynomials. EMF first checks the temperature with IsInRange and throws outside it. It
 * then hands off to a per-type helper, which picks a coefficient table by sign (and, for J, by the
 * 760 °C boundary) and evaluates it with Poly. All data are read-only static tables and constants,
 * so calls need no order.
 */
using System;

namespace SydeFen.FormMainTools
{
    // ─── 계산 라이브러리 (T→EMF) ─────────────────────────────
    public static class Thermo
    {
        // 다항식 평가
        private static double Poly(double t, double[] c)
        {
            double r = 0.0;
            // Horner's method, where c[i] multiplies t^i: for c = {1, 2, 3} and t = 2, r goes 3,
            // 8, 17 = 1 + 2·2 + 3·4. An empty array gives 0.
            for (int i = c.Length - 1; i >= 0; i--) r = r * t + c[i];
            return r;
        }

        // ------------------- Coefficients -------------------

        // J-type (NIST ITS-90, T -> EMF in µV): one polynomial from -210 to 760 °C
        private static readonly double[] J_cNeg = {
            0,
            50.38118782,
            0.03047583693,
            -8.568106572e-05,
            1.3228195295e-07,
            -1.7052958337e-10,
            2.0948090697e-13,
            -1.2538395336e-16,
            1.5631725697e-20
        };

        /// <summary>
        /// Refers to the same array as J_cNeg, so negative temperatures and those up to 760 °C
        /// evaluate one polynomial.
        /// </summary>
        private static readonly double[] J_cPos1 = J_cNeg;

        // 760 to 1200 °C
        private static readonly double[] J_cPos2 = {
            296456.25681,
            -1497.6127786,
            3.1787103924,
            -0.0031847686701,
            1.5720819004e-06,
            -3.0691369056e-10
        };

        // K-type
        private static readonly double[] K_cNeg = {
            0,
            39.450128025,
            0.023622373598,
            -0.00032858906784,
            -4.9904828777e-06,
            -6.7509059173e-08,
            -5.7410327428e-10,
            -3.1088872894e-12,
            -1.0451609365e-14,
            -1.9889266878e-17,
            -1.6322697486e-20
        };

        /// <summary>
        /// Unlike the negative table, this one has a nonzero constant term, and K_EMF adds the
        /// exponential term on top of it.
        /// </summary>
        private static readonly double[] K_cPos = {
            -17.600413686,
            38.921204975,
            0.018558770032,
            -9.9457592874e-05,
            3.1840945719e-07,
            -5.6072844889e-10,
            5.6075059059e-13,
            -3.2020720003e-16,
            9.7151147152e-20,
            -1.2104721275e-23
        };

        // T-type (0~-270)
        private static readonly double[] T_cNeg = {
            0,
            38.748106364,
            0.044194434347,
            0.00011844323105,
            2.0032973554e-05,
            9.0138019559e-07,
            2.2651156593e-08,
            3.6071154205e-10,
            3.8493939883e-12,
            2.8213521925e-14,
            1.4251594779e-16,
            4.8768662286e-19,
            1.079553927e-21,
            1.3945027062e-24,
            7.9795153927e-28
        };

        /// <summary>
        /// The constant and linear terms match T_cNeg, so both branches agree at 0 °C.
        /// </summary>
        private static readonly double[] T_cPos = {
            0.000000000000,
            38.748106364,
            0.03329222788,
            0.00020618243404,
            -2.1882256846e-06,
            1.0996880928e-08,
            -3.0815758772e-11,
            4.547913529e-14,
            -2.7512901673e-17
        };

        // K alpha/offset (0℃ 이상에만 영향)
        private const double K_alpha0 = 118.5976;
        /// <summary>
        /// Negative, so K_alpha0·exp(K_alpha1·(t − 126.9686)²) peaks at K_alpha0 at 126.9686 °C and
        /// shrinks on either side.
        /// </summary>
        private const double K_alpha1 = -0.0001183432;

        // 유효범위 체크
        public static bool IsInRange(TcType type, double tC)
        {
            // Bounds are inclusive. NaN fails every comparison, and a type without a case returns
            // false, so EMF throws ArgumentOutOfRangeException for both.
            switch (type)
            {
                case TcType.K: return tC >= -270.0 && tC <= 1372.0;
                case TcType.J: return tC >= -210.0 && tC <= 1200.0;
                case TcType.T: return tC >= -270.0 && tC <= 400.0;
                default: return false;
            }
        }

        // EMF 계산
        public static double EMF(TcType type, double tC)
        {
            if (!IsInRange(type, tC))
                throw new ArgumentOutOfRangeException(nameof(tC), $"{type}: 유효범위 밖 ({tC}°C)");

            switch (type)
            {
                case TcType.K: return K_EMF(tC);
                case TcType.J: return J_EMF(tC);
                case TcType.T: return T_EMF(tC);
                default: throw new NotSupportedException("미구현 Type");
            }
        }

        private static double K_EMF(double t)
        {
            // Exactly 0 °C takes the positive branch.
            if (t < 0) // neg 영역
                return Poly(t, K_cNeg);
            else // pos 영역
                return Poly(t, K_cPos) + K_alpha0 * Math.Exp(K_alpha1 * Math.Pow(t - 126.9686, 2));
        }

        private static double J_EMF(double t)
        {
            if (t < 0) return Poly(t, J_cNeg);
            // Exactly 760 °C still uses the first table; above it, up to 1200, J_cPos2 applies.
            if (t <= 760) return Poly(t, J_cPos1);
            return Poly(t, J_cPos2);
        }

        private static double T_EMF(double t)
        {
            return (t < 0) ? Poly(t, T_cNeg) : Poly(t, T_cPos);
        }
    }
}
