/*
 * A reflection binder whose only real work is choosing among overloads by exact parameter types.
 * SelectMethod drops candidates whose parameter types differ from the requested ones in type or
 * order. It then prefers a candidate whose definition on the generic type definition uses no
 * generic-parameter types. Field binding returns the first candidate, and the other overrides
 * return null or do nothing.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.LabVIEW
{
    public class CustomMethodBinder : Binder
    {    
        public CustomMethodBinder() : base()
        {
        }

        public override FieldInfo BindToField(BindingFlags bindingAttr, FieldInfo[]  match, Object value, CultureInfo culture) 
        {	
            if (match == null) 
				return null;
			// Only a null array is handled; otherwise the first field is taken whatever the flags
			// or value.
			return match[0];
        }

        public override MethodBase BindToMethod(BindingFlags bindingAttr, MethodBase[]	match, ref Object[] args, ParameterModifier[] modifiers,
										CultureInfo culture, string[]	names, out Object state)        
        {
				state = null;
	            return null;
        }

		public override MethodBase SelectMethod(BindingFlags bindingAttr,
												MethodBase[] match, 
												Type[]	types,
												ParameterModifier[] @params) 
		{	
			// Only the candidates that take exactly the given types.
			if (match != null)
				match = Array.FindAll(match, m => Array.ConvertAll(m.GetParameters(), p => p.ParameterType).SequenceEqual(types));
			if (match != null && match.Length > 0)
			{
				// The first candidate's declaring type must be a constructed generic type, because
				// GetGenericTypeDefinition throws otherwise.
				MethodBase[] original_defs = match[0].DeclaringType.GetGenericTypeDefinition().GetMethods();                
						
				for (int i = 0; i < match.Length; i++)
				{            
					for (int j = 0; j < original_defs.Length; j++)
					{
						// A matching metadata token pairs a constructed method with its
						// definition. For Foo<int> with M(T) and M(int), both accept {int}, but
						// M(T) is skipped because its definition uses T, so M(int) is returned.
						if (match[i].MetadataToken == original_defs[j].MetadataToken && !Array.Exists(original_defs[j].GetParameters(), p => p.ParameterType.ContainsGenericParameters))
						{							
							return match[i];                        
						}                    
					}                
				}
				// When every remaining candidate is generic in its definition, the first one is
				// taken.
				return match[0];
			}
			return null;
		}

		public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type type, Type[] types, 
												ParameterModifier[] @params) 
		{
		    return null;
		}

	    public override Object ChangeType(Object @object, Type type, CultureInfo cultureInfo) 
	    {	
		    return null;
	    }

	    public override void ReorderArgumentArray(ref Object[] objects, Object @object) 
	    {
	    }
	}
}
