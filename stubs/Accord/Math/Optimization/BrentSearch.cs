/*
 * Stand-in for Accord.Math.Optimization.BrentSearch: finds where a function of one variable takes a
 * given value within [lowerBound, upperBound] by Brent's method (bisection, secant and inverse
 * quadratic interpolation), with an absolute tolerance and an evaluation limit.
 */
using System;

namespace Accord.Math.Optimization
{
    public class BrentSearch
    {
        private const double MachineEpsilon = 2.220446049250313e-16;

        private readonly Func<double, double> _function;
        private readonly double _lowerBound, _upperBound, _tolerance;
        private readonly int _maxIterations;

        public BrentSearch(Func<double, double> function, double lowerBound, double upperBound, double tol, int maxIterations)
        {
            _function = function;
            _lowerBound = lowerBound;
            _upperBound = upperBound;
            _tolerance = tol;
            _maxIterations = maxIterations;
        }

        /// <summary>
        /// Returns x with function(x) = value, or the best estimate when the iterations run out.
        /// When the function does not cross value between the bounds, returns the bound that comes
        /// closer.
        /// </summary>
        public double Find(double value)
        {
            double a = _lowerBound, b = _upperBound;
            double fa = _function(a) - value, fb = _function(b) - value;
            if (fa * fb > 0)
            {
                return System.Math.Abs(fa) < System.Math.Abs(fb) ? a : b;
            }

            double c = a, fc = fa, d = b - a, e = d;
            for (int iteration = 0; iteration < _maxIterations; iteration++)
            {
                if (fb * fc > 0)
                {
                    c = a;
                    fc = fa;
                    d = e = b - a;
                }

                if (System.Math.Abs(fc) < System.Math.Abs(fb))
                {
                    a = b;
                    b = c;
                    c = a;
                    fa = fb;
                    fb = fc;
                    fc = fa;
                }

                double tol = 2 * MachineEpsilon * System.Math.Abs(b) + 0.5 * _tolerance;
                double half = 0.5 * (c - b);
                if (System.Math.Abs(half) <= tol || fb == 0)
                {
                    return b;
                }

                if (System.Math.Abs(e) >= tol && System.Math.Abs(fa) > System.Math.Abs(fb))
                {
                    // Interpolation: secant when only two points are distinct, else inverse quadratic.
                    double s = fb / fa, p, q;
                    if (a == c)
                    {
                        p = 2 * half * s;
                        q = 1 - s;
                    }
                    else
                    {
                        double qa = fa / fc, r = fb / fc;
                        p = s * (2 * half * qa * (qa - r) - (b - a) * (r - 1));
                        q = (qa - 1) * (r - 1) * (s - 1);
                    }

                    if (p > 0)
                    {
                        q = -q;
                    }
                    else
                    {
                        p = -p;
                    }

                    if (2 * p < System.Math.Min(3 * half * q - System.Math.Abs(tol * q), System.Math.Abs(e * q)))
                    {
                        e = d;
                        d = p / q;
                    }
                    else
                    {
                        d = e = half;
                    }
                }
                else
                {
                    d = e = half;
                }

                a = b;
                fa = fb;
                b += System.Math.Abs(d) > tol ? d : System.Math.Sign(half) * tol;
                fb = _function(b) - value;
            }

            return b;
        }
    }
}
