/*
 * Resolves the object behind a component and runs named members on it through reflection.
 * AppServerComponentObject walks up the ParentComponent chain recursively. A root component yields
 * either a new instance, when CreateInstance is set, or the result of a static member. Each child
 * invokes its own named member on the object its parent resolved to. ExecuteCommand then invokes
 * the requested member on that object, or statically on the component's type when no object comes
 * back, and reports the out/by-ref parameter positions in executionData. CorrectMemberType,
 * CorrectBindingFlags and GetMembers share one member lookup that falls back to the type's
 * interfaces.
 */
namespace Torretra.MWS.Server.Core
{
    using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Globalization;

    internal class AppServerComponentExecutorDynamic : AppServerComponentExecutorBase, IAppServerComponentObjectOwner
    {
		protected internal AppServerComponentExecutorDynamic(Torretra.MWS.Common.Interfaces.IAppServerComponent component) : base(component)
		{
		}

		public virtual object AppServerComponentObject
		{
			get
			{
				object retObject = null;

				Torretra.MWS.Common.Interfaces.IAppServerComponent component = this.Component;
				if	(component != null)
				{
					if	(component.ParentComponent != null)
					{
						IAppServerComponentObjectOwner ownerObject = component.ParentComponent.ComponentExecutor as IAppServerComponentObjectOwner;
						if	(ownerObject == null)
						{
							// When the parent's executor does not expose an object, a temporary
							// dynamic executor is wrapped around the parent so that resolution
							// still recurses up the chain.
							ownerObject = new AppServerComponentExecutorDynamic(component.ParentComponent);
						}

						Type objectType = GetAppServerComponentType(component.ParentComponent);
						object parentObject = ownerObject.AppServerComponentObject;
						// The parent's configured type takes precedence; the runtime type of the
						// parent object is used only when no type name resolves.
						if	(parentObject != null && objectType == null)
						{
							objectType = parentObject.GetType();
						}

						if	(objectType != null)
                        {
							// ComponenFlags is cast directly to BindingFlags, so the stored int
							// must use BindingFlags bit values.
							BindingFlags bindingFlags = (BindingFlags)component.ComponenFlags;

							objectType = CorrectMemberType(objectType, component.ComponentName);
							// InvokeMethod, GetField or GetProperty is added according to the
							// member kind, so the configured flags only need to carry extras such
							// as SetField or SetProperty.
							bindingFlags = CorrectBindingFlags(objectType, component.ComponentName, bindingFlags) | BindingFlags.Instance | BindingFlags.Public;

							retObject = objectType.InvokeMember(
								component.ComponentName,
								bindingFlags,
								null,
								parentObject,
								component.ComponentArguments);
                        }
					}
					else
					{
						Type objectType = GetAppServerComponentType(component);

						if	(objectType != null)
						{
							BindingFlags bindingFlags = (BindingFlags)component.ComponenFlags;

							// With CreateInstance set, ComponentArguments are passed as
							// constructor arguments and ComponentName is not used; a root with
							// neither this flag nor a name yields null.
							if	((bindingFlags & BindingFlags.CreateInstance) == BindingFlags.CreateInstance)
							{
								retObject = Activator.CreateInstance(
									objectType,
									bindingFlags | BindingFlags.Public,
									null,
									component.ComponentArguments,
									CultureInfo.InvariantCulture);
							}
							else if	(!String.IsNullOrEmpty(component.ComponentName))
							{
								objectType = CorrectMemberType(objectType, component.ComponentName);
								bindingFlags = CorrectBindingFlags(objectType, component.ComponentName, bindingFlags) | BindingFlags.Static | BindingFlags.Public;

								retObject = objectType.InvokeMember(
									component.ComponentName,
									bindingFlags,
									null,
									null,
									component.ComponentArguments);
							}
						}
					}
				}

				return retObject;
			}
		}

		protected virtual Type GetAppServerComponentType(Torretra.MWS.Common.Interfaces.IAppServerComponent component)
		{
			Type objectType = null;

			// Type.GetType(string) returns null for a name it cannot resolve, and an empty name
			// skips the lookup, so callers receive null in both cases.
			if	(!String.IsNullOrEmpty(component.ComponenType))
			{
				objectType = Type.GetType(component.ComponenType);
			}

			return objectType;
		}

		/// <summary>
		/// Only the first matching member decides the flags. A field gets GetField unless SetField
		/// is already requested, and a property is handled the same way; other member kinds leave
		/// the flags unchanged.
		/// </summary>
		protected virtual BindingFlags CorrectBindingFlags(Type currentType, string memberName, BindingFlags oldFlags)
		{
			BindingFlags newFlags = oldFlags;

			MemberInfo[] memberInfos = GetMembers(currentType, memberName);
			if	(memberInfos != null && memberInfos.Length > 0)
			{
				if	(memberInfos[0].MemberType == MemberTypes.Method)
				{
					newFlags |= BindingFlags.InvokeMethod;
				}
				else if	(memberInfos[0].MemberType == MemberTypes.Field)
				{
					if	((newFlags & BindingFlags.SetField) != BindingFlags.SetField)
					{
						newFlags |= BindingFlags.GetField;
					}
				}
				else if	(memberInfos[0].MemberType == MemberTypes.Property)
				{
					if	((newFlags & BindingFlags.SetProperty) != BindingFlags.SetProperty)
					{
						newFlags |= BindingFlags.GetProperty;
					}
				}
			}
			return newFlags;
		}

		protected virtual Type CorrectMemberType(Type currentType, string memberName)
		{
			Type newType = currentType;

			MemberInfo[] memberInfos = GetMembers(currentType, memberName);
			if	(memberInfos != null && memberInfos.Length > 0)
            {
				// For a member found only on an interface, ReflectedType is that interface, so the
				// later InvokeMember call resolves against the interface type.
				newType = memberInfos[0].ReflectedType;
            }

			return newType;
		}

		protected virtual MemberInfo[] GetMembers(Type currentType, string memberName)
		{
			// Interfaces are searched only when the type itself has no member of that name;
			// matches from several interfaces accumulate in GetInterfaces order.
			MemberInfo[] memberInfos = currentType.GetMember(memberName);
			if	(memberInfos == null || memberInfos.Length <= 0)
			{
				List<MemberInfo> members = new List<MemberInfo>();
				Type[] interfaces = currentType.GetInterfaces();
				if (interfaces != null && interfaces.Length > 0)
				{
					MemberInfo[] currentMembers;
					foreach	(Type infoType in interfaces)
					{
						currentMembers = infoType.GetMember(memberName);
						if	(currentMembers != null && currentMembers.Length > 0)
						{
							members.AddRange(currentMembers);
						}
					}
				}
				memberInfos = members.ToArray();
			}

			return memberInfos;
		}

		/// <summary>
		/// Considers only method overloads whose parameter count equals the argument count, and
		/// picks the one with the fewest out/by-ref parameters. For example, candidates [1] and []
		/// yield []. Returns null when InvokeMethod is not set, when there are no arguments, or
		/// when nothing matches.
		/// </summary>
		protected virtual int[] GetOutArgumentsIndexes(Type currentType, string memberName, BindingFlags commandFlags, object currentObject, object[] arguments)
		{
			int[] retIndexes = null;

			if	((commandFlags & BindingFlags.InvokeMethod) == BindingFlags.InvokeMethod && arguments != null && arguments.Length > 0)
			{
				MemberInfo[] infos = GetMembers(currentType, memberName);
				if	(infos != null && infos.Length > 0)
				{
					List<int[]> rightIndexes = new List<int[]>();
					MethodInfo currentInfo;
					ParameterInfo[] parameters;
					foreach	(MemberInfo currentMemberInfo in infos)
					{
						currentInfo = currentMemberInfo as MethodInfo;
						if	(currentInfo != null)
						{
							parameters = currentInfo.GetParameters();
							if	(parameters != null && parameters.Length == arguments.Length)
							{
								rightIndexes.Add(GetOutParameters(parameters));
							}
						}
					}

					if	(rightIndexes.Count > 1)
					{
						rightIndexes.Sort(
							delegate(int[] x, int[] y) { return (x.Length > y.Length) ? 1 : ((x.Length < y.Length) ? -1 : 0);});
					}

					if	(rightIndexes.Count > 0)
					{
						retIndexes = rightIndexes[0];
					}
				}
			}

			return retIndexes;
		}

		protected virtual int[] GetOutParameters(ParameterInfo[] parameters)
		{
			List<int> indexes = new List<int>();

			for	(int i = 0; i < parameters.Length; i++)
			{
				// Pointer-typed parameters are counted together with out and by-ref ones.
				if	(
						(parameters[i].Attributes & ParameterAttributes.Out) == ParameterAttributes.Out ||
						parameters[i].ParameterType.IsByRef ||
						parameters[i].ParameterType.IsPointer
					)
				{
					indexes.Add(i);
				}
			}

			return indexes.ToArray();
		}
		
		public override bool CommandExists(string name)
		{
			bool retVal = false;
			
			// When no type name resolves, every name is reported as existing, and the member is
			// only looked up when ExecuteCommand invokes it.
			Type objectType = GetAppServerComponentType(Component);
			if	(objectType != null)
			{
				MemberInfo[] memberInfos = GetMembers(objectType, name);
                if (memberInfos != null && memberInfos.Length > 0)
                {
                    retVal = true;
                }
			}
			else
			{
				retVal = true;
			}

			return retVal;
		}

		public override object ExecuteCommand(string name, int flags, ref object[] arguments, out object[] executionData)
		{
			executionData = null;

			object retObject = null;
			
			if	(!String.IsNullOrEmpty(name))
			{
				Torretra.MWS.Common.Interfaces.IAppServerComponent component = this.Component;
				if	(component != null)
				{
					BindingFlags bindingFlags = (BindingFlags)flags;

					Type objectType = GetAppServerComponentType(component);

					using	(AppServerComponentExecutorRegistrator registrator = new AppServerComponentExecutorRegistrator(this))
					{
						object[] componentExecutionParameters = arguments;

						// Resolving the object can itself invoke members up the parent chain, and
						// here that happens inside the registrator's scope.
						object currentObject = this.AppServerComponentObject;
						if	(currentObject == null)
						{
							if	(objectType != null)
							{
								objectType = CorrectMemberType(objectType, name);
								bindingFlags = CorrectBindingFlags(objectType, name, bindingFlags) | BindingFlags.Static | BindingFlags.Public;

								retObject = objectType.InvokeMember(
									name,
									bindingFlags,
									null,
									null,
									componentExecutionParameters);

								// executionData is a one-element array that wraps the index array,
								// which may be null.
								executionData = new object[] { GetOutArgumentsIndexes(objectType, name, bindingFlags, null, componentExecutionParameters) };
							}

						}
						else
						{
							if	(objectType == null)
							{
								objectType = currentObject.GetType();
							}

							objectType = CorrectMemberType(objectType, name);
							bindingFlags = CorrectBindingFlags(objectType, name, bindingFlags) | BindingFlags.Instance | BindingFlags.Public;

							retObject = objectType.InvokeMember(
								name,
								bindingFlags,
								null,
								currentObject,
								componentExecutionParameters);

							executionData = new object[] {GetOutArgumentsIndexes(objectType, name, bindingFlags, currentObject, componentExecutionParameters)};
						}
						// InvokeMember writes out/ref results back into the argument array it was
						// given, so handing that same array back passes the updated values to the
						// caller.
						arguments = componentExecutionParameters;
					}
				}
			}

			return retObject;
		}
    }
}
