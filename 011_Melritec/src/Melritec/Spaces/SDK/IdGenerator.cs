/*
 * Hands out the smallest unused non-negative number as a zero-padded string and lets callers free
 * it for reuse. The numbers in use are kept in a single static list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.SDK
{
	public static class IdGenerator
	{
		private static List<uint> ids = new List<uint>();

		private const int IdLength = 5;

		public static string GenerateIdString()
		{
			// PadLeft only widens: 7 becomes "00007", while 123456 keeps six digits.
			return GenerateId().ToString().PadLeft(IdLength, '0');
		}

		private static uint GenerateId()
		{
			uint newId = 0;
			while (ids.Contains(newId))
			{
				newId++;
			}
			ids.Add(newId);
			return newId;
		}

		public static bool DeleteId(string idString)
		{
			if (uint.TryParse(idString, out uint id) && ids.Contains(id))
			{
				ids.Remove(id);
				return true;
			}
			return false;
		}
	}
}
