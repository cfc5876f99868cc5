/*
 * Pairs a class name with an integer of flags, and orders and compares instances by name alone, so
 * sorting or searching them works on names.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{	
	internal sealed class MyClassInfo : IComparable
	{
		private string m_name;
		private int m_flags;

		public string Name
		{
			get
			{
				return m_name;
			}
		}		

		public int Flags
		{
			get
			{
				return m_flags;
			}
		}

		public MyClassInfo(string name, int flag)
		{
			m_name = name;
			m_flags = flag;
		}

		public int CompareTo(Object obj)
		{			
			MyClassInfo myClassInfo = obj as MyClassInfo;
			if (myClassInfo != null) 
			{
				return m_name.CompareTo(myClassInfo.m_name);
			}
			// Comparing with null or with another type throws instead of giving an order.
			throw new ArgumentException();
		}

		/// <summary>
		/// Equality is marshaled as a one-byte bool and ignores Flags.
		/// </summary>
		[return:MarshalAs(UnmanagedType.U1)]		
		public override bool Equals(Object obj)
		{
			MyClassInfo myClassInfo = obj as MyClassInfo;
			if (myClassInfo != null) 
			{
				return (m_name.CompareTo(myClassInfo.m_name) == 0);
			}
			return false;
		}
	}
}
