/*
 * Groups class entries under a namespace name. The constructor starts the list with its first
 * entry, and Append adds more in insertion order, keeping duplicates. Ordering and equality use
 * only the namespace string, compared with culture-sensitive String.CompareTo.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{	
	internal sealed class NSpaceInfo : IComparable
	{	
		private string m_namespace;
		private ArrayList m_classInformationList;
		
		public string NameSpace
		{
			get
			{
				return m_namespace;
			}
		}
		
		/// <summary>
		/// Returns the live list, so a caller's changes alter this instance.
		/// </summary>
		public ArrayList ClassInformationList
		{
			get
			{
				return m_classInformationList;
			}
		}

		public NSpaceInfo(string namespaceString, MyClassInfo classInfo)
		{				
			m_namespace = namespaceString;
			// The list holds one element as soon as construction ends.
			m_classInformationList = new ArrayList();
			m_classInformationList.Add(classInfo);
		}
		
		public void Append(MyClassInfo classInfo)
		{
			m_classInformationList.Add(classInfo);
		}

		public int CompareTo(Object obj)
		{			
			NSpaceInfo nspaceInfo = obj as NSpaceInfo;
			if (nspaceInfo != null) 
			{
				return m_namespace.CompareTo(nspaceInfo.m_namespace);
			}
			// Comparing with null or with another type throws instead of giving an order.
			throw new ArgumentException();
		}

		[return:MarshalAs(UnmanagedType.U1)]		
		public override bool Equals(Object obj)
		{
			NSpaceInfo nspaceInfo = obj as NSpaceInfo;
			if (nspaceInfo != null) 
			{
				return (m_namespace.CompareTo(nspaceInfo.m_namespace) == 0);
			}
			return false;
		}
	}
}
