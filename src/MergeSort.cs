/*
 * Sorts an array in place with a top-down merge sort that hands short ranges to InsertionSorter.
 * Sort allocates one scratch array the size of the input. Each merge copies its range into the
 * front of that array, and nested calls can share it because a merge only starts after both halves
 * are finished. Both sorters move the later element ahead only when the earlier one compares
 * greater, so equal elements keep their order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// Performs a standard merge sort.
	/// </summary>
	public sealed class MergeSorter<T>
	{
		const int InsertionLimit = 12;

		/// <summary>
		/// Sorts an input array.
		/// </summary>
		/// <param name="input">The input array to sort.</param>
		/// <param name="comparison">The comparison to determine the order.</param>
		public static void Sort(T[] input, Comparison<T> comparison)
		{
			// Arrays of zero or one element are already sorted, and this also keeps SortArr from
			// being called with high below low.
			if (input.Length < 2)
				return;

			var copyArr = new T[input.Length];
			SortArr(0, input.Length - 1, input, copyArr, comparison);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void Swap(T[] input, int index1, int index2)
		{
			var temp = input[index1];
			input[index1] = input[index2];
			input[index2] = temp;
		}

		static void SortArr(int low, int high, T[] arr, T[] scratch, Comparison<T> comparison)
		{
			int length = high - low + 1;
			if (length == 2)
			{
				if (comparison(arr[low], arr[high]) > 0)
					Swap(arr, low, high);
				return;
			}

			// Lengths 3 to 11 end here. Length 1 never reaches SortArr, because the guards below
			// skip single-element halves.
			if (length < InsertionLimit)
			{
				InsertionSorter<T>.Sort(arr, low, length, comparison);
				return;
			}

			// Example: low 0 and high 12 give length 13 and middle 6, so the left half is 0..6 and
			// the right half is 7..12.
			int middle = low + (high - low) / 2;
			if (low != middle)
				SortArr(low, middle, arr, scratch, comparison);
			if (middle + 1 != high)
				SortArr(middle + 1, high, arr, scratch, comparison);

			int scratchLength = length;
			for (int i = 0; i < scratchLength; ++i)
				scratch[i] = arr[low + i];

			int leftIndex = 0;
			// Scratch indices are relative to low. The left run is 0..middle-low, and the right
			// run starts right after it.
			int rightIndex = middle - low + 1;
			for (int i = 0; i < length; i++)
			{
				int rightEnd = high - low;
				int leftEnd = middle - low;

				if (rightIndex <= rightEnd)
				{
					if (leftIndex <= leftEnd)
					{
						if (comparison(scratch[leftIndex], scratch[rightIndex]) > 0)
							arr[i + low] = scratch[rightIndex++];
						else
							arr[i + low] = scratch[leftIndex++];
					}
					else
					{
						arr[i + low] = scratch[rightIndex++];
					}
				}
				else
				{
					arr[i + low] = scratch[leftIndex++];
				}
			}
		}

		static void SortList(int low, int high, IList<T> arr, T[] scratch, Comparison<T> comparison)
		{
			int length = high - low + 1;

			int middle = low + (high - low) / 2;
			if (low != middle)
				SortList(low, middle, arr, scratch, comparison);
			if (middle + 1 != high)
				SortList(middle + 1, high, arr, scratch, comparison);

			int scratchLength = length;
			for (int i = 0; i < scratchLength; ++i)
				scratch[i] = arr[low + i];

			int left = 0;
			int right = middle - low + 1;
			for (int i = 0; i < length; i++)
			{
				if (right <= high - low)
				{
					if (left <= middle - low)
					{
						if (comparison(scratch[left], scratch[right]) > 0)
							arr[i + low] = scratch[right++];
						else
							arr[i + low] = scratch[left++];
					}
					else
					{
						arr[i + low] = scratch[right++];
					}
				}
				else
				{
					arr[i + low] = scratch[left++];
				}
			}
		}
	}

	//
	// Helper classes
	//
	internal sealed class InsertionSorter<T>
	{
		public static void Sort(T[] input, int offset, int length, Comparison<T> comparison)
		{
			for (int j = 1; j < length; j++)
			{
				int i = j;
				var temp = input[offset + j];

				while (i > 0 && comparison(input[offset + i - 1], temp) > 0)
				{
					input[offset + i] = input[offset + i - 1];
					i--;
				}
				input[offset + i] = temp;
			}
		}
	}
}
