/*
 * Finds a root of a decimal function by a bracketing search. FindRoot first locates two start
 * points whose values differ in sign. It then builds a chain of GuessProg nodes, each linked back
 * to the one before, and each node picks the next x either by linear interpolation across the
 * current bracket or by bisection. Each node caches how many earlier nodes share its sign and
 * which node last lay on the other side, so a node's Y must be set before those are read.
 * DecimalPoly and CalendarPoly evaluate decimal polynomials in a power form and in a discounted
 * payment-date form, and their F methods fit the Func<decimal, decimal> that FindRoot takes.
 * QuadraticSolver and GuessPoint are standalone helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;

namespace BelroRel
{
	using Math = System.Math;
    public static class roots
    {
        #region Types

        /// <summary>
        /// Pairs an x with its function value. CompareTo orders by X alone, so sorting a list puts
        /// points left to right regardless of Y.
        /// </summary>
        public struct GuessPoint : IComparable<GuessPoint>
        {
            public double X;
            public double Y;

            public GuessPoint(double xi, double yi)
            {
                X = xi;
                Y = yi;
            }

            /// <summary>
            /// Checks for equal Y first, so two identical points give 0 rather than 1e50. Only
            /// equal X with different Y gives the 1e50 result.
            /// </summary>
            public double SlopeMagnitude(GuessPoint with)
            {
                double h = with.Y - Y;
                if (h == 0)
                    return h;
                double d = (with.X - X);
                if (d == 0)
                    return 1e50;    // some pretty extreme value
                return Math.Abs(h / d);
            }

            #region Comparison methods

            int IComparable<GuessPoint>.CompareTo(GuessPoint g) { return X.CompareTo(g.X); }

            /// <summary>
            /// Smaller |Y| means closer to a root. A tie counts as better, so a.IsBetterThan(a) is
            /// true.
            /// </summary>
            public bool IsBetterThan(GuessPoint g)
            {
                return Math.Abs(Y) <= Math.Abs(g.Y);
            }

            #endregion
        }
        #endregion

        #region Quadratic interpolate
        public static class QuadraticSolver
        {
            /// <summary>
            /// quadratic interpolator.
            /// it will return the largest of the 2 roots that is between p1.X and p2.X (exclusive)
            /// </summary>
            /// <param name="p1"></param>
            /// <param name="p2"></param>
            /// <param name="p3"></param>
            /// <returns></returns>
            public static double XBetween(GuessProg p1, GuessProg p2, GuessProg p3)
            {
                // k1..k3 are the Lagrange weights of the parabola through the three points, so
                // p(x) = k1(x-x2)(x-x3) + k2(x-x1)(x-x3) + k3(x-x1)(x-x2). All three X values must
                // differ or these lines divide by zero.
                double k1 = p1.Y / (p1.X - p2.X) / (p1.X - p3.X);
                double k2 = p2.Y / (p2.X - p1.X) / (p2.X - p3.X);
                double k3 = p3.Y / (p3.X - p1.X) / (p3.X - p2.X);

                // Expanding gives p(x) = AA*x^2 - BB*x + CC, so BB has the opposite sign of the
                // usual linear coefficient. The roots are therefore (BB ± sqrt(BB^2 - 4*AA*CC)) /
                // (2*AA).
                double AA = k1 + k2 + k3;
                double BB = k1 * (p2.X + p3.X) + k2 * (p1.X + p3.X) + k3 * (p1.X + p2.X);
                double CC = k1 * p2.X * p3.X + k2 * p1.X * p3.X + k3 * p1.X * p2.X;

                double x;

                // With AA zero the three points are collinear and p is linear, so -BB*x + CC = 0
                // gives x = CC/BB. If BB is also zero, p is a constant with no single root.
                if (AA == 0)
                {
                    if (BB == 0)
                        return double.NaN;
                    x = CC / BB;
                    if (Between(p1.X, p2.X, x))
                        return x;
                    return double.NaN;
                }

                // otherwise, a full quadratic.
                double discriminant = BB * BB - 4 * AA * CC;

                if (discriminant < 0)
                {
                    return double.NaN;  // unless we have a really, really weird function, we should never get here ...
                }

                AA = 2 * AA;

                // give something back
                if (discriminant == 0)
                {
                    // A double root sits at the vertex BB/(2*AA), since AA was doubled above.
                    x = BB / AA;
                    if (Between(p1.X, p2.X, x))
                        return x;
                    return double.NaN;
                }
                // otherwise, choose our strategy
                discriminant = Math.Sqrt(discriminant);
                // The plus root is tried first, and only a root strictly inside p1.X..p2.X is
                // accepted; p3.X never bounds it. Example: (0,-1), (2,3), (1,0) give AA=1, BB=0,
                // CC=-1, i.e. x^2-1. The plus root (0+2)/2 = 1 lies between 0 and 2, so it is
                // returned.
                x = (BB + discriminant) / AA;
                if (Between(p1.X, p2.X, x))
                    return x;

                x = (BB - discriminant) / AA;
                if (Between(p1.X, p2.X, x))
                    return x;

                return double.NaN;
            }

            /// <summary>
            /// Strict on both ends and independent of order: Between(2,0,1) is true. If c equals a
            /// or b, or a equals b, the result is false.
            /// </summary>
            public static bool Between(double a, double b, double c)
            {
                return (a < c && c < b) || (b < c && c < a);
            }
        }
        #endregion

        #region Basic Trapezoid interpolate

        /// <summary>
        /// One step of the root search, linked back through Prev to earlier steps. Y must be filled
        /// in by the caller before sameside, Opp or anything built on them is first read, because
        /// those are computed once and cached.
        /// </summary>
        public class GuessProg
        {
            public double X = 0, Y = 0;
            public InterpolationType Used = InterpolationType.None;
            public GuessProg Prev = null;
            public string Notes = null;

            /// <summary>
            /// Reading sameside first makes sure _opp has been filled, since both are set by the
            /// same lazy computation.
            /// </summary>
            public GuessProg Opp { get { var junk = sameside; return _opp; } }
            GuessProg _opp = null;
            /// <summary>
            /// Zero counts as not positive, so Y = 0 sits on the same side as negative values.
            /// </summary>
            public bool Positive { get { return Math.Sign(Y) > 0; } }
            /// <summary>
            /// Counts how many nodes directly before this one share its sign, and sets _opp to the
            /// latest node on the other side; _ss = -1 marks it as not yet computed. Example: Y
            /// values +3, -2, -1 give the third node sameside 1, and its Opp is the +3 node, taken
            /// from its predecessor's Opp.
            /// </summary>
            public int sameside
            {
                get
                {
                    if (_ss < 0)
                    {
                        _ss = 0;
                        if (Prev != null && Prev.Positive == Positive)
                        {
                            _ss = Prev.sameside + 1;
                            _opp = Prev.Opp;
                        }
                        else
                            _opp = Prev;
                    }
                    return _ss;
                }
            }
            int _ss = -1;

            /// <summary>
            /// Because Opp always has the other sign, ygap equals |Y| + |Opp.Y|, the span of values
            /// across the bracket. With no opposite node, OnLeft is true and xgap is 1.
            /// </summary>
            public double ygap { get { if (Opp == null) return Math.Abs(Y); return Math.Abs(Y - Opp.Y); } }
            public bool OnLeft { get { return Opp == null || Opp.X > X; } }
            public double xgap { get { if (Opp == null) return 1; return Math.Abs(X - Opp.X); } }

            /// <summary>
            /// Gives the fraction by which |Y| shrank against the last node on this side. That node
            /// is Prev when the sign held; otherwise it is Opp.Opp, since after a sign change Opp
            /// is Prev. Example: Prev.Y = -2 and Y = -1 give (-2 - -1) / -2 = 0.5, and a larger |Y|
            /// gives a negative value.
            /// </summary>
            public double yeffectiveness
            {
                get
                {
                    if (Prev == null)
                        return 0;

                    if (Prev.Positive == Positive)
                    {
                        return (Prev.Y - Y) / Prev.Y;
                    }
                    var pop = Opp.Opp;
                    if (pop == null)
                        return 0;
                    return (pop.Y - Y) / pop.Y;
                }
            }
            /// <summary>
            /// Gives the fraction by which the bracket width shrank since Prev. For example,
            /// Prev.xgap 1 and xgap 0.4 give 0.6.
            /// </summary>
            public double xeffectiveness
            {
                get
                {
                    if (Prev == null)
                        return 0;
                    var pverxgap = Prev.xgap;
                    var xe = (pverxgap - xgap) / pverxgap;
                    return xe;
                }
            }
            public double totaleffectiveness { get { return yeffectiveness + xeffectiveness; } }
            /// <summary>
            /// Since ygap = |Y| + |Opp.Y|, the test |Y| &lt;= ygap/2 picks whichever bracket end
            /// has the smaller |Y|, with ties going to this node. For example, Y = 0.1 against
            /// Opp.Y = -0.3 gives 0.1 &lt;= 0.2, so X is returned.
            /// </summary>
            public double BestX { get { if (Opp == null || Math.Abs(Y) <= (ygap / 2)) return X; return Opp.X; } }
            /// <summary>
            /// Static, so setting it switches every node in the process to plain bisection.
            /// </summary>
            public static bool justsimple = false;
            /// <summary>
            /// Stops when the value is within 1e-12 of zero or the bracket is narrower than 1e-12.
            /// With no Opp, xgap is 1, so only the value test can stop the search.
            /// </summary>
            public bool TimeToStop { get { return Math.Abs(Y) < Constants.Epsilon || xgap < Constants.Epsilon; } }

            /// <summary>
            /// Bisects the bracket. With no opposite node it jumps to 1 or 0, whichever lies on the
            /// far side of 0.5 from X. The new node's Y is left at 0 for the caller to set.
            /// </summary>
            public GuessProg SimpleGuess(string why)
            {
                if (Opp == null)
                    return new GuessProg { X = X < 0.5 ? 1 : 0, Prev = this, Used = InterpolationType.Binary, Notes = why };

                var val = (Opp.X + X) / 2;
                return new GuessProg { X = val, Prev = this, Used = InterpolationType.Binary, Notes = why };
            }

            /// <summary>
            /// Rejects an x that does not sit strictly inside the bracket, at least Minimumprogress
            /// from each end. It reads Opp.X, so it needs an opposite node; NextGuess has already
            /// made sure one exists.
            /// </summary>
            public bool BadXChange(double xv)
            {
                if (OnLeft)
                {
                    if (xv < X + Constants.Minimumprogress)
                        return true;
                    if (xv > Opp.X - Constants.Minimumprogress)
                        return true;
                    return false;
                }
                if (xv < Opp.X + Constants.Minimumprogress)
                    return true;
                if (xv > X - Constants.Minimumprogress)
                    return true;
                return false;
            }

            /// <summary>
            /// Picks the next x by linear interpolation across the bracket. It falls back to
            /// bisection when forced, when there is no bracket yet, or when the last RTrapezoid
            /// guess gave total effectiveness under 0.5.
            /// </summary>
            public GuessProg NextGuess()
            {
                GuessProg nextguess = new GuessProg { Prev = this, Used = InterpolationType.Binary };

                if (justsimple)
                    return SimpleGuess("forced all to binary");

                // && binds tighter than ||, so the effectiveness test only applies to a node made
                // as RTrapezoid.
                if (Opp == null || totaleffectiveness < 0.5 && Used == InterpolationType.RTrapezoid)
                {
                    return SimpleGuess("No opposite/last non-aggressive atttempt gave poor results");
                }

                // f is where the straight line between this node and Opp crosses zero, as a
                // fraction of the bracket measured from X. Example: X = 0, Y = -1 and Opp at (1,
                // 3) give ygap 4 and f 0.25, and since OnLeft is true, xv = 0.25.
                double f = Math.Abs(Y) / ygap;
                double a = 0;

                // if our zero is REALLY close to one end or the other, then do a plain binary
                bool trapped = true;

                // An f outside 0.05..0.95 marks the node as trapped and keeps the clamped fraction
                // a in reserve.
                if (f < 0.05)
                {
                    a = 0.05;
                }
                else if (f > 0.95)
                {
                    a = 0.95;
                }
                else
                    trapped = false;

                // If an earlier trapped interpolation did poorly, the clamped fraction is used at
                // once this time, and the guess is recorded as RTrapezoid.
                if (Used == InterpolationType.Trapezoidal && totaleffectiveness < 0.5 && trapped)
                {
                    f = a;
                    trapped = false;
                }


                // the distance to jump
                double dist = xgap * f;

                // weee, ready to give the result!
                double xv = OnLeft ? X + dist : X - dist;
                // If the plain fraction gives an unusable x, the code falls back to bisection.
                // With a trapped fraction, the clamped one is tried once before bisection.
                if (BadXChange(xv))
                {
                    if (!trapped)
                        return SimpleGuess("initial, non-aggressive trap guess was not a good change in x");
                    dist = xgap * a;
                    trapped = false;
                    xv = OnLeft ? X + dist : X - dist;
                    if (BadXChange(xv))
                    {
                        return SimpleGuess("fallback non-aggressive trap guess was not a good change in x");
                    }
                }


                nextguess.X = xv;
                // Trapezoidal marks an unclamped guess from an extreme f. Every other interpolated
                // guess is RTrapezoid, which the check above turns into bisection if it proves
                // poor.
                nextguess.Used = trapped ? InterpolationType.Trapezoidal : InterpolationType.RTrapezoid;
                return nextguess;
            }

            public override string ToString()
            {
                // Reading sameside and totaleffectiveness here fills the cached sameside and Opp,
                // so Y should be final before the node is printed. P02 formats the effectiveness
                // as a percent with two decimals.
                return string.Empty + Used + "," + sameside + "(" + X + "," + Y + ")" + totaleffectiveness.ToString("P02");
            }

        }


        #endregion

        #region Poly formats

        /// <summary>
        /// Evaluates C0 + x^(U+1) * Σ coeffs[i]*x^i in decimal. U may be fractional, and any U of
        /// -1 or below makes the polynomial unusable, so F returns 0.
        /// </summary>
        public class DecimalPoly
        {
            public decimal C0 = 0;
            public decimal U = 0;
            public List<decimal> coeffs = new List<decimal>();

            public bool usable { get { return U > -1; } }

            public decimal F(decimal x)
            {
                if (!usable)
                    return 0.0M;

                // x = 0 and x = 1 are answered exactly, without the double-based power below.
                if (x == 0)
                    return C0;
                decimal sum = 0;

                if (x == 1)
                {
                    decimal retval = C0;
                    foreach (var c in coeffs)
                        retval = retval + c;
                    return retval;
                }

                // Horner's rule: the loop skips the last multiply, leaving Σ coeffs[i]*x^i, and
                // the multiply after the power step supplies the extra factor. Example: C0 1,
                // coeffs {2, 3}, U 0, x 2 give 3*2+2 = 8 from the loop, then 8*2 + 1 = 17, which
                // equals 1 + 2*2 + 3*4.
                for (var i = coeffs.Count - 1; i >= 0; i--)
                {
                    sum += coeffs[i];
                    if (i == 0)
                        break;
                    sum *= x;
                }

                // With U = 0 the plain x is already the right factor. Otherwise x is replaced by
                // x^(U+1), computed in double, so that term loses decimal precision.
                if (U != 0)
                {
                    var numpow = Convert.ToDouble(U + 1.0M);
                    var numx = Convert.ToDouble(x);
                    x = CT.Converta.ToDecimal(Math.Pow(numx, numpow));
                }
                sum = sum * x;
                sum = sum + C0;
                return sum;
            }
        }


        /// <summary>
        /// Caches 1/(1 + i*xval) for each step count i, so repeated interval lengths within one
        /// evaluation are divided only once. Example: xval 0.05 and i 30 give 1/2.5 = 0.4. Counts
        /// of zero or less, and a zero xval, give 1 without caching.
        /// </summary>
        public class FastRecip1PlusKR : Dictionary<int, decimal>
        {
            public decimal xval;
            public FastRecip1PlusKR(decimal x)
            {
                xval = x;
            }

            public decimal Discount(int i)
            {
                if (i <= 0)
                    return 1.0M;

                if (xval == 0)
                    return 1.0M;

                if (ContainsKey(i))
                    return this[i];

                // otherwise let's create this
                decimal denom = 1.0M + ((decimal)i) * xval;
                denom = 1.0M / denom;
                Add(i, denom);
                return denom;
            }
        }

        /// <summary>
        /// Values a stream of amounts at payment dates: C0 plus each coeffs[j] discounted through
        /// every day gap up to payment j. Prepare must succeed before F is called with a nonzero x.
        /// It must also run again after coeffs, ppy, k1, ignoreleap or firstpmt change, since F
        /// only reads the intervals Prepare stored.
        /// </summary>
        public class CalendarPoly
        {
            public decimal C0 = 0;
            public List<decimal> coeffs = new List<decimal>();
            public int ppy = 0;
            public int k1 = 0;
            public bool ignoreleap = false;
            public DateTime firstpmt = new DateTime(1800, 1, 1, 9, 0, 0, DateTimeKind.Local);

            public bool usable
            {
                get
                {
                    // we can not handle more than 720 payments
                    if (coeffs.Count > 720)
                        return false;
                    // ppy must divide 24, giving whole or half months per step, or 52, giving
                    // whole weeks. firstpmt must be set, since its default year 1800 fails the
                    // check.
                    if (!(ppy >= 1 && ((24 % ppy) == 0 || (52 % ppy) == 0)))
                        return false;
                    if (k1 < 0)
                        return false;
                    if (!(firstpmt.Year > 1800))
                        return false;
                    return true;
                }
            }

            // this should ideally be done when constructed, but, double-checking doesn't hurt ...
            // note: it is still possible for a future year to be unusable after creation - consider what would happen if it were a leap year
            //       this should be considered an error.
            int[] intervals = null;
            public bool Prepare()
            {
                if (!usable)
                    return false;

                if (coeffs.Count == 0)
                {
                    intervals = null;
                    return true;
                }

                // intervals holds gaps, not offsets. intervals[0] is k1 days to the first payment,
                // and each later entry is the day count from one payment date to the next.
                intervals = new int[coeffs.Count];
                intervals[0] = k1;
                DateTime prev = firstpmt;
                // The same cursor is handed to every month step in the loop.
                DateCursor c = new DateCursor();

                int m = 0;
                int d = 0;
                // If ppy divides 24, that path wins, so 1, 2, 3, 4, 6, 8, 12 and 24 step by
                // months, while 13, 26 and 52 step by 28, 14 and 7 days. m counts half months: ppy
                // 8 gives m 3, i.e. one month plus a half month each step.
                if ((24 % ppy) == 0)
                    m = 24 / ppy;
                else
                    d = 364 / ppy;
                bool isMonth = (m != 0);
                bool halfMonth = (m & 1) != 0;
                m = m / 2;

                for (int i = 1; i < intervals.Length; i++)
                {
                    DateTime check;
                    if (isMonth)
                    {
                        check = CursoredDate.AddMonths(prev, c, m);
                        if (halfMonth)
                            check = CursoredDate.AddHalfMonth(check, c);
                    }
                    else
                        check = prev.AddDays(d);
                    // Dates advance from prev, the last computed date, not from firstpmt, so each
                    // step builds on the one before.
                    intervals[i] = Convert.ToInt32(check.Subtract(prev).TotalDays);
                    if (ignoreleap)
                    {
                        // see if we jumped over leap last year
                        DateTime ly = check.AddMonths(12);
                        DateTime py = prev.AddMonths(12);
                        int lyg = Convert.ToInt32(ly.Subtract(py).TotalDays);
                        if (lyg < intervals[i])
                            intervals[i] = lyg;
                    }
                    prev = check;
                }

                return true;
            }

            /// <summary>
            /// x is applied per day of gap. The loop nests from the last payment inward, so
            /// coeffs[j] ends up multiplied by the factors for intervals[0] through intervals[j].
            /// Example: coeffs {a, b} give a*D(k1) + b*D(k1)*D(intervals[1]), where D(n) = 1/(1 +
            /// n*x).
            /// </summary>
            public decimal F(decimal x)
            {
                if (!usable)
                    return 0;
                // At x = 0 every factor is 1, so the plain sum is returned without needing
                // Prepare.
                if (x == 0)
                {
                    decimal retval = C0;
                    foreach (var c in coeffs)
                        retval = retval + c;
                    return retval;
                }
                if (coeffs.Count < 1)
                    return C0;

                decimal sum = 0;
                FastRecip1PlusKR disc = new FastRecip1PlusKR(x);
                for (int i = coeffs.Count - 1; i >= 0; i--)
                {
                    sum += coeffs[i];
                    sum *= disc.Discount(intervals[i]);
                }
                sum = sum + C0;
                return sum;
            }

        }

        #endregion

        public class Method
        {
            /// <summary>
            /// Needs a pair of start points whose values differ in sign. Distinct inputs are padded
            /// with 0 and then 1 up to two points. Each later point is compared with the first, not
            /// with its neighbour, and the first one that flips sign forms the bracket. An exact
            /// zero at any checked point is returned at once.
            /// </summary>
            public static decimal FindRoot(Func<decimal, decimal> f, params decimal[] ipts)
            {
                List<decimal> xval = new List<decimal>();
                if (ipts != null)
                    xval.AddRange(ipts.Distinct());
                if (xval.Count < 2 && !xval.Contains(0)) xval.Add(0);
                if (xval.Count < 2 && !xval.Contains(1)) xval.Add(1);
                decimal first = xval[0], firstvalue = f(first);
                if (firstvalue == 0M) return first;
                decimal second = first, secondvalue = 0;
                bool bracketfound = false;
                foreach (var subsequent in xval.Skip(1))
                {
                    second = subsequent;
                    secondvalue = f(second);
                    if (secondvalue == 0M) return second;
                    if (Math.Sign(firstvalue) == Math.Sign(secondvalue))
                        continue;
                    bracketfound = true;
                    break;
                }

                if (!bracketfound)
                {
                    throw new CommonExtensions.RootBracketingException();
                }

                List<GuessProg> Guesses = new List<GuessProg>(128);

                // The second node links to the first, and because their signs differ its Opp is
                // the first node, so the first NextGuess already has a bracket.
                GuessProg curr = new GuessProg { X = Convert.ToDouble(first), Y = Convert.ToDouble(firstvalue) };
                Guesses.Add(curr);
                curr = new GuessProg { X = Convert.ToDouble(second), Y = Convert.ToDouble(secondvalue), Prev = curr };
                Guesses.Add(curr);



                // Each pass checks the latest node, then makes the next one and evaluates f there.
                // Y is set right after NextGuess and before the next TimeToStop, which matters
                // because sameside and Opp are cached on first read. After 100 passes without
                // stopping, an OverflowException is raised.
                for (int i = 0; i < 100; ++i)
                {
                    if (curr.TimeToStop)
                    {
                        return Converta.ToDecimal(curr.BestX);
                    }
                    curr = curr.NextGuess();
                    Guesses.Add(curr);
                    curr.Y = Convert.ToDouble(f(Converta.ToDecimal(curr.X)));
                }
                throw new OverflowException("FindRoot: Unable to converge");
            }
        /// <summary>
        /// Searches with start points 0 and 1, and returns 0 when they do not bracket a root. An
        /// OverflowException from non-convergence still propagates.
        /// </summary>
        public static decimal FindRootZeroOne(Func<decimal, decimal> f)
            {
                try
                {
                    return FindRoot(f, 0, 1);
                }
                catch (CommonExtensions.RootBracketingException)
                {
                    return 0.0M;
                }
            }
        }


        /// <summary>
        /// Epsilon bounds both |Y| and the bracket width in TimeToStop. Minimumprogress is the
        /// least distance a new x must keep from each bracket end in BadXChange.
        /// </summary>
        public static class Constants
        {
            public const double Epsilon = 1.0E-12;
            public const double Minimumprogress = 1.0E-15;
        }

        public enum InterpolationType
        {
            // telling what type of guesses have been used to get to this one.
            None, Binary, Trapezoidal, RTrapezoid, Quadratic
        }
    }
}
