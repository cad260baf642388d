/*
 * Event data holding a number before and after a change, as the NumChanged handlers receive it.
 */
using System;

namespace MileZo
{
	//------------------------------------------------------------
	public class NumChangeEventArgs<T> : EventArgs
	{
		public T OldNum { get; private set; }
		public T NewNum { get; private set; }

		public NumChangeEventArgs(T old_num, T new_num)
		{
			OldNum = old_num;
			NewNum = new_num;
		}
	}
}
