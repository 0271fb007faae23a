// Replacement for the NLoptNet package (not served here): a thin P/Invoke layer over the native NLopt
// library, with only the members the plug-in calls. The native library is "nlopt"; the plug-in's
// NLoptNative.Register maps it to Debian's libnlopt.so.0.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NLoptNet
{
    /// <summary>The algorithms the plug-in offers, numbered as nlopt_algorithm in nlopt.h.</summary>
    public enum NLoptAlgorithm
    {
        GN_DIRECT = 0,
        GN_DIRECT_L = 1,
        LN_PRAXIS = 12,
        GN_CRS2_LM = 19,
        LN_COBYLA = 25,
        LN_NELDERMEAD = 28,
        LN_SBPLX = 29,
        LN_BOBYQA = 34,
        GN_ISRES = 35,
        AUGLAG = 36,
        G_MLSL_LDS = 39,
        GN_ESCH = 42,
    }

    /// <summary>nlopt_result; the negative codes are failures.</summary>
    public enum NLoptResult
    {
        FAILURE = -1,
        INVALID_ARGS = -2,
        OUT_OF_MEMORY = -3,
        ROUNDOFF_LIMITED = -4,
        FORCED_STOP = -5,
        SUCCESS = 1,
        STOPVAL_REACHED = 2,
        FTOL_REACHED = 3,
        XTOL_REACHED = 4,
        MAXEVAL_REACHED = 5,
        MAXTIME_REACHED = 6,
    }

    public class NLoptException : Exception
    {
        public NLoptException(NLoptResult result, string detail)
            : base("NLopt failed: " + result + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"))
        {
            Result = result;
        }

        public NLoptResult Result { get; }
    }

    public sealed class NLoptSolver : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate double NativeFunc(uint n, IntPtr x, IntPtr gradient, IntPtr data);

        IntPtr _opt;
        // The native side holds only pointers to these delegates, so they are kept alive here.
        readonly List<NativeFunc> _callbacks = new List<NativeFunc>();
        Exception _callbackError;

        /// <param name="localAlgorithm">The local (secondary) optimizer, for the algorithms that need one.</param>
        public NLoptSolver(NLoptAlgorithm algorithm, uint dimension, double relativeTolerance, int maxEvaluations,
            NLoptAlgorithm? localAlgorithm = null)
        {
            _opt = nlopt_create(algorithm, dimension);
            if (_opt == IntPtr.Zero) throw new NLoptException(NLoptResult.OUT_OF_MEMORY, null);
            Check(nlopt_set_ftol_rel(_opt, relativeTolerance));
            Check(nlopt_set_maxeval(_opt, maxEvaluations));
            if (localAlgorithm == null) return;
            var local = nlopt_create(localAlgorithm.Value, dimension);
            try
            {
                Check(nlopt_set_ftol_rel(local, relativeTolerance));
                Check(nlopt_set_local_optimizer(_opt, local));
            }
            finally
            {
                nlopt_destroy(local);
            }
        }

        public void SetLowerBounds(double[] bounds) => Check(nlopt_set_lower_bounds(_opt, bounds));

        public void SetUpperBounds(double[] bounds) => Check(nlopt_set_upper_bounds(_opt, bounds));

        public void SetMinObjective(Func<double[], double> objective) =>
            Check(nlopt_set_min_objective(_opt, Wrap(objective), IntPtr.Zero));

        /// <summary>Adds a constraint that holds where the function is at most zero.</summary>
        public void AddLessOrEqualZeroConstraint(Func<double[], double> constraint, double tolerance) =>
            Check(nlopt_add_inequality_constraint(_opt, Wrap(constraint), IntPtr.Zero, tolerance));

        /// <summary>Adds a constraint that holds where the function is zero.</summary>
        public void AddEqualZeroConstraint(Func<double[], double> constraint, double tolerance) =>
            Check(nlopt_add_equality_constraint(_opt, Wrap(constraint), IntPtr.Zero, tolerance));

        /// <summary>Ends a running Optimize after the current evaluation.</summary>
        public void ForceStop() => nlopt_force_stop(_opt);

        /// <summary>
        /// Minimises from x, which holds the best point found afterwards. An exception thrown by a
        /// callback stops the run and is rethrown here.
        /// </summary>
        public NLoptResult Optimize(double[] x, out double minimum)
        {
            var result = nlopt_optimize(_opt, x, out minimum);
            if (_callbackError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_callbackError).Throw();
            Check(result);
            return result;
        }

        public void Dispose()
        {
            if (_opt == IntPtr.Zero) return;
            nlopt_destroy(_opt);
            _opt = IntPtr.Zero;
        }

        NativeFunc Wrap(Func<double[], double> function)
        {
            NativeFunc native = (n, x, gradient, data) =>
            {
                try
                {
                    var point = new double[n];
                    Marshal.Copy(x, point, 0, (int)n);
                    return function(point);
                }
                catch (Exception e)
                {
                    _callbackError ??= e;
                    nlopt_force_stop(_opt);
                    return double.NaN;
                }
            };
            _callbacks.Add(native);
            return native;
        }

        void Check(NLoptResult result)
        {
            if (result < 0) throw new NLoptException(result, Marshal.PtrToStringAnsi(nlopt_get_errmsg(_opt)));
        }

        const string Lib = "nlopt";
        [DllImport(Lib)] static extern IntPtr nlopt_create(NLoptAlgorithm algorithm, uint n);
        [DllImport(Lib)] static extern void nlopt_destroy(IntPtr opt);
        [DllImport(Lib)] static extern NLoptResult nlopt_optimize(IntPtr opt, [In, Out] double[] x, out double minimum);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_min_objective(IntPtr opt, NativeFunc f, IntPtr data);
        [DllImport(Lib)] static extern NLoptResult nlopt_add_inequality_constraint(IntPtr opt, NativeFunc f, IntPtr data, double tolerance);
        [DllImport(Lib)] static extern NLoptResult nlopt_add_equality_constraint(IntPtr opt, NativeFunc f, IntPtr data, double tolerance);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_lower_bounds(IntPtr opt, double[] bounds);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_upper_bounds(IntPtr opt, double[] bounds);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_ftol_rel(IntPtr opt, double tolerance);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_maxeval(IntPtr opt, int maxEvaluations);
        [DllImport(Lib)] static extern NLoptResult nlopt_set_local_optimizer(IntPtr opt, IntPtr local);
        [DllImport(Lib)] static extern NLoptResult nlopt_force_stop(IntPtr opt);
        [DllImport(Lib)] static extern IntPtr nlopt_get_errmsg(IntPtr opt);
    }
}
