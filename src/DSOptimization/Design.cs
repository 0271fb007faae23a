using System.Collections.Generic;
using System.Linq;

namespace DSOptimization
{
    /// <summary>The variables of one definition: a variable per slider, and per geometry an X, Y and Z displacement of each control point.</summary>
    public class Design
    {
        public Design(IOptimizationHost host)
        {
            Host = host;
            GhDocuments.Register(host);
            NumVars = host.Sliders.Select(s => new VarVM(s)).ToList();
            Geometries = host.Geometries.Select(g => new DesignGeometry(g)).ToList();
            GeoVars = Geometries.Select(g => g.Variables).ToList();
            Variables = NumVars.Concat(GeoVars.SelectMany(g => g)).ToList();
        }

        public IOptimizationHost Host { get; }
        public List<VarVM> NumVars { get; }
        public List<List<VarVM>> GeoVars { get; }
        /// <summary>NumVars, then GeoVars.</summary>
        public List<VarVM> Variables { get; }
        public IEnumerable<VarVM> ActiveVariables => Variables.Where(v => v.IsActive);
        public List<DesignGeometry> Geometries { get; }

        /// <summary>Writes the variables into the definition and solves it again.</summary>
        public void Solve()
        {
            foreach (var geometry in Geometries) geometry.Update();
            UiInvoke.Invoke(() => Host.NewSolution(false));
        }
    }

    public class DesignGeometry
    {
        readonly HostGeometry _geometry;
        readonly List<double[]> _original;

        public DesignGeometry(HostGeometry geometry)
        {
            _geometry = geometry;
            _original = geometry.ControlPoints.Select(p => (double[])p.Clone()).ToList();
            Variables = new List<VarVM>();
            for (var point = 0; point < _original.Count; point++)
                for (var axis = 0; axis < 3; axis++)
                    Variables.Add(new VarVM(geometry.Name + "." + "XYZ"[axis] + point, (VarVM.Direction)axis));
        }

        /// <summary>X, Y and Z of each control point in turn.</summary>
        public List<VarVM> Variables { get; }

        /// <summary>Moves each control point to its original place plus its displacement.</summary>
        public void Update()
        {
            for (var i = 0; i < Variables.Count; i++)
                _geometry.ControlPoints[i / 3][i % 3] = _original[i / 3][i % 3] + Variables[i].Value;
        }
    }
}
