using System;
using System.Collections.Generic;
using EnterpriseDT.Util.Debug;
using System.Reflection;

namespace EnterpriseDT.Net.ObroVo
{
	/// <summary>
	/// Factory that makes jobs based on a type name.
	/// </summary>
	public class JobFactory
	{	
		#region Private fields
		private static Logger log = Logger.GetLogger("JobFactory");
		private static Dictionary<string, Type> s_types = new Dictionary<string, Type>();
		#endregion

		#region Constructors

		/// <summary>
		/// Registers every concrete Job subclass in this assembly once, keyed by its simple type
		/// name, so persisted type names map back to classes.
		/// </summary>
		static JobFactory()
		{
			foreach (Type type in typeof(JobFactory).Assembly.GetTypes())
			{
				if (!type.IsAbstract && type.IsSubclassOf(typeof(Job)))
				{
					AddType(type);
				}
			}
		}
		#endregion

		#region Methods

		private static void AddType(Type type)
		{
			// Dictionary.Add throws on a duplicate key, so two job classes with the same simple
			// name in different namespaces would make the static constructor fail.
			s_types.Add(type.Name, type);
		}

		/// <summary>
		/// Factory method. Use this to construct new jobs.
		/// </summary>
		/// <param name="jobTypeName"></param>
		/// <param name="host"></param>
		/// <returns></returns>
		public static Job NewJob(string jobTypeName, Host host)
		{
			// An unknown name throws KeyNotFoundException; the chosen type must have a public
			// constructor taking a single Host argument.
			Job j = (Job) Activator.CreateInstance(s_types[jobTypeName], host);
			log.Debug("Created {0}", j);
			return j;
		}

		#endregion
	}
}
