using System.Collections.Generic;
using System.Linq;

using Vice.Core;

namespace Belsarix.Plugin
{
   /// <summary>
   /// Utility to keep referenced objects persistent.
   /// </summary>
   public static class KnownEnumerations
   {
      /// <summary>
      /// Describes a named enumeration.
      /// </summary>
      public class Description
      {
         /// <summary>
         /// Enumeration description constructor.
         /// </summary>
         public Description(string name, string values)
         {
            Name = name;
            Values = values;
            // With name Mode and values A=0,B=1, Composite is "Mode (A=0,B=1)".
            Composite = Name + " (" + Values + ")";
         }

         /// <summary>
         /// Enumeration name.
         /// </summary>
         public string Name;

         /// <summary>
         /// Enumeration value map.
         /// </summary>
         public string Values;

         /// <summary>
         /// Composite name: Name (values)
         /// </summary>
         public string Composite;

         public override string ToString()
         {
            return Composite;
         }

         /// <summary>
         /// Convert to enumeration view models.
         /// </summary>
         public Dictionary<string, EnumerationViewModel> ToViewModels(
            IPropertyViewModel owner, bool is_bit_flags)
         {
            var view_models = new Dictionary<string, EnumerationViewModel>();
            int index = 0;
            // Values are comma-separated name=value pairs; entries without exactly one '=' or with
            // a non-integer value are skipped without using an index.
            foreach (string values in Values.Split(','))
            {
               var v = values.Split('=');
               if (v.Length == 2)
               {
                  string name = v[0];
                  string value = v[1];
                  int ivalue = 0;
                  if (int.TryParse(value, out ivalue))
                  {
                     var view_model = new EnumerationViewModel(
                        owner, index, name, ivalue, is_bit_flags);
                     // Add throws if a name repeats within Values.
                     view_models.Add(name, view_model);
                     ++index;
                  }
               }
            }
            return view_models;
         }
      }

      /// <summary>
      /// Current known enumeration descriptions.
      /// </summary>
      public static List<Description> Descriptions { get; private set; }

      /// <summary>
      /// Default is better than nothing.
      /// </summary>
      public static Description DefaultDescription { get; private set; }

      static KnownEnumerations()
      {
         Descriptions = new List<Description>();
         // Always in the list as the first entry.
         DefaultDescription = new Description("Default", "Default=0");
         Descriptions.Add(DefaultDescription);
      }

      /// <summary>
      /// Queries a description. If the description was not previously registered
      /// a new description is created.
      /// </summary>
      /// <param name="name">Enumeration type name.</param>
      /// <param name="values">Enumeration values.</param>
      /// <returns>Enumeration description.</returns>
      public static Description GetDescription(
         string name, string values)
      {
         // Existing description.
         var d = Descriptions.Where(
            (desc) => ((desc.Name == name) && (desc.Values == values)))
            .FirstOrDefault();

         if (d == null)
         {
            // New description.
            d = new Description(name, values);
            Descriptions.Add(d);
         }
         return d;
      }

      /// <summary>
      /// Register a new enumeration type.
      /// </summary>
      /// <param name="name">Enumeration type name.</param>
      /// <param name="values">Enumeration type values.</param>
      public static void RegisterEnum(string name, string values)
      {
         var new_desc = new Description(name, values);
         // Matching on Composite means duplicates are ignored. This list is not locked, so
         // concurrent registration is unguarded.
         if (!Descriptions.Any(
            (d) => (d.Composite == new_desc.Composite)))
         {
            Descriptions.Add(new_desc);
         }
      }
   }
}
