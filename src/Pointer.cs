/*
 * Holds a base address and an ordered list of offsets; ProcessMemory dereferences once per offset,
 * in list order, to reach the final address.
 */
using System;
using System.Collections.Generic;

namespace MemoryUtil
{
	// Stores an address in memory and some offsets to look at.
	public class Pointer
	{
		public UInt32 Address { get; private set; }
		public List<int> PointerOffsets { get; private set; }

		// Initializes a new instance of the Pointer class.
		public Pointer(UInt32 address, params int[] offsets)
		{
			Address = address;
			PointerOffsets = new List<int>(offsets);
		}
	}
}
