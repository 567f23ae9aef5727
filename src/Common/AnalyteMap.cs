using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

// Analyte ordering

// Assumption is that order is constant across all classes

namespace ZENTATOR.Common
{
	/// <summary>
	/// Map from "D9THC, THCA..." to "0,4,1,3.." and back.
	/// This allows scrambles of order to transmit between containers.
	/// </summary>
	public class AnalyteMap
		{
		private Analyte[] _map;

		public int Length { get { return _map.Length; } }

		/// <summary>
		/// Ordered list of analytes
		/// </summary>
		/// <returns>array of analytes</returns>
		public IEnumerable<Analyte> Enumerator
			{
			get { return _map; }
			}

		/// <summary>
		/// List is implicitly ordered in Enum order.
		/// </summary>
		public AnalyteMap()
			{
			// Starts in enum order. The copy belongs to this map, so the setters reorder only this
			// map.
			_map = (Analyte[])Analytes.All.Clone();
			}

		public int this[Analyte an]
			{
			get
				{
				// Returns -1 when the analyte is not in the map.
				return Array.IndexOf(_map, an);
				}
			set
				{
				// The assigned value is the slot: map[an] = 2 puts an at position 2. Nothing
				// clears its old slot, so it can then appear twice, and the getter finds the
				// first.
				_map[value] = an;
				}
			}

		public Analyte this[int idx]
			{
			get
				{
				return _map[idx];
				}
			set
				{
				_map[idx] = value;
				}
			}

		}
}
