using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// Where the parts of the electrical circuits ask for an update: each call solves every circuit of the scene at
	/// once, so the currents are up to date when it returns, and the parts raise their events.
	/// </summary>
	public static class SpacesElectricalCircuitUpdateEventAggregator
	{
		public static void BroadcastCallForUpdate()
		{
			var parts = UnityEngine.Object.FindObjectsOfType<SpacesElectricalComponent>().Where(p => p.isActiveAndEnabled).ToArray();
			var currents = SpacesElectricalCircuitSolver.Solve(parts);
			for (int i = 0; i < parts.Length; i++)
				parts[i].SetCurrent(currents[i]);
		}
	}

	/// <summary>
	/// Modified nodal analysis of the circuits formed by the parts: Kirchhoff's current law at every node, Ohm's law in
	/// every resistor, a fixed potential difference across every voltage source. Closed switches and resistances of 0
	/// are ideal wires (0 V sources). A source whose poles are joined by ideal wires alone is short-circuited: its
	/// current is infinite and it drives nothing else.
	/// </summary>
	internal static class SpacesElectricalCircuitSolver
	{
		enum Kind { Open, Resistor, Wire, Source }

		public static double[] Solve(SpacesElectricalComponent[] parts)
		{
			var currents = new double[parts.Length];
			var nodes = new Dictionary<SpacesElectricalConnector, int>();
			int NodeOf(SpacesElectricalConnector c)
			{
				var node = c.Node;
				if (!nodes.TryGetValue(node, out int i))
					nodes[node] = i = nodes.Count;
				return i;
			}

			var kind = new Kind[parts.Length];
			var a = new int[parts.Length];
			var b = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				var p = parts[i];
				if (p.Connection1 == null || p.Connection2 == null)
					continue;
				a[i] = NodeOf(p.Connection1);
				b[i] = NodeOf(p.Connection2);
				kind[i] = p switch
				{
					SpacesElectricalVoltageSource s => s.voltage != 0 ? Kind.Source : Kind.Open,
					SpacesElectricalSwitch s => s.IsClosed ? Kind.Wire : Kind.Open,
					SpacesElectricalResistor r => r.resistance >= double.MaxValue ? Kind.Open : r.resistance <= 0 ? Kind.Wire : Kind.Resistor,
					_ => Kind.Open
				};
			}

			// Voltage-type parts must not form loops: a wire closing a loop of wires carries nothing, a source closing one
			// is short-circuited.
			var wired = new UnionFind(nodes.Count);
			var sources = new List<int>();
			foreach (var k in new[] { Kind.Wire, Kind.Source })
				for (int i = 0; i < parts.Length; i++)
				{
					if (kind[i] != k) continue;
					if (wired.Union(a[i], b[i]))
						sources.Add(i);
					else if (k == Kind.Source)
						currents[i] = ((SpacesElectricalVoltageSource)parts[i]).voltage > 0 ? double.NegativeInfinity : double.PositiveInfinity;
				}

			// One node of each connected circuit is the reference (0 V).
			var connected = new UnionFind(nodes.Count);
			for (int i = 0; i < parts.Length; i++)
				if (kind[i] == Kind.Resistor || sources.Contains(i))
					connected.Union(a[i], b[i]);

			int n = nodes.Count, size = n + sources.Count;
			var m = new double[size, size + 1];
			for (int i = 0; i < parts.Length; i++)
			{
				if (kind[i] != Kind.Resistor) continue;
				double g = 1.0 / ((SpacesElectricalResistor)parts[i]).resistance;
				m[a[i], a[i]] += g; m[b[i], b[i]] += g;
				m[a[i], b[i]] -= g; m[b[i], a[i]] -= g;
			}
			for (int k = 0; k < sources.Count; k++)
			{
				int i = sources[k], row = n + k;
				m[a[i], row] += 1; m[b[i], row] -= 1;
				m[row, a[i]] = 1; m[row, b[i]] = -1;
				m[row, size] = parts[i] is SpacesElectricalVoltageSource s ? s.voltage : 0;
			}
			for (int node = 0; node < n; node++)
			{
				if (connected.Find(node) != node) continue;
				for (int c = 0; c <= size; c++) m[node, c] = 0;
				m[node, node] = 1;
			}

			var x = GaussianElimination(m, size);
			if (x == null)
			{
				Debug.LogWarning("Electrical circuit cannot be solved; all currents are set to 0.");
				return new double[parts.Length];
			}
			for (int i = 0; i < parts.Length; i++)
			{
				if (kind[i] == Kind.Resistor)
					currents[i] = (x[a[i]] - x[b[i]]) / ((SpacesElectricalResistor)parts[i]).resistance;
			}
			for (int k = 0; k < sources.Count; k++)
				currents[sources[k]] = x[n + k];
			return currents;
		}

		/// <summary>Solves the augmented system with partial pivoting; null when it is singular.</summary>
		static double[] GaussianElimination(double[,] m, int size)
		{
			for (int col = 0; col < size; col++)
			{
				int pivot = col;
				for (int r = col + 1; r < size; r++)
					if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
				if (Math.Abs(m[pivot, col]) < 1e-12)
					return null;
				for (int c = 0; c <= size; c++)
					(m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
				for (int r = 0; r < size; r++)
				{
					if (r == col || m[r, col] == 0) continue;
					double f = m[r, col] / m[col, col];
					for (int c = col; c <= size; c++) m[r, c] -= f * m[col, c];
				}
			}
			var x = new double[size];
			for (int i = 0; i < size; i++) x[i] = m[i, size] / m[i, i];
			return x;
		}

		class UnionFind
		{
			readonly int[] parent;
			public UnionFind(int n) { parent = Enumerable.Range(0, n).ToArray(); }
			public int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
			/// <summary>Joins the two sets; false when they were one already.</summary>
			public bool Union(int i, int j)
			{
				int ri = Find(i), rj = Find(j);
				if (ri == rj) return false;
				parent[Math.Max(ri, rj)] = Math.Min(ri, rj);
				return true;
			}
		}
	}
}
