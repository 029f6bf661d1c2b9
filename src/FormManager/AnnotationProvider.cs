/*
 * Keeps at most one value per type in a locked dictionary keyed by the type argument, so threads
 * can add, read and remove typed annotations.
 */
using System;
using System.Collections.Generic;
using CT;
using CTData;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.IO.Packaging;

namespace FormManager
 { 
     public class AnnotationProvider : PropertyNotifier
     { 
 
         public T Annotation<T>() 
         {
             lock(annot) 
                 { 
                     object res;
                     // A type never added gives default(T), such as null for classes or 0 for int.
                     if(!annot.TryGetValue(typeof(T),out res)) return default(T); 
                     return (T)res;
                 } 
         }
  
         public void AddAnnotation<T>(T toadd) 
                 { 
             // Adding again for the same T replaces the earlier value.
             lock(annot)  annot[typeof(T)] = toadd;
                 }



        public void RemoveAnnotation<T>() 
        { 
            lock(annot)  annot.Remove(typeof(T)); 
        }

        /// <summary>
        /// Each access locks this dictionary itself.
        /// </summary>
        Dictionary<Type,object> annot = new Dictionary<Type,object>(); 
     }
 }
