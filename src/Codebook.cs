using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MqttNetWrapper
{
    /// <summary>
    /// Loads a JSON codebook into two trees, one rooted at "HLARootObject" and one at
    /// "HLARootInteraction". Class paths are dot-separated names resolved level by level through
    /// SubClass, starting below the root.
    /// </summary>
    internal class Codebook
    {
        private JObject BookJObject;
        private HLAObject HLARootObject;
        private HLAInteraction HLARootInteration;

        /// <summary>
        /// Strips every newline, carriage return, space and tab from the whole JSON text. That
        /// includes spaces inside string values, so two books that differ only in such spaces give
        /// the same string.
        /// </summary>
        public string CheckString => BookJObject.ToString().Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace("\t", "");
        public static string CheckStringIdentifier => "::|:|:|*CodebOOkCheckString*|:|:|:|";
        string OBJECT = SystemConst.OBJECT;
        string INTERACTION = SystemConst.INTERACTION;

        public Codebook(string pth)
        {
            //Parse Codebook
            ParseCodebook(pth);
        }

        #region Public Interface
        public bool ContainObject(string className)
        {
            return ContainClass(HLARootObject, className);
        }

        public bool ContainInteration(string className)
        {
            return ContainClass(HLARootInteration, className);
        }

        public bool ContainAttribute(string className, string attributeName)
        {
            return LocateAllAttribute(className).ContainsKey(attributeName);
        }

        public bool ContainParameter(string interactionName, string parameterName)
        {
            return LocateAllParameter(interactionName).ContainsKey(parameterName);
        }

        public bool IsSubscribableObject(string className)
        {
            // Throws KeyNotFoundException when className is not in the tree. The flag is a
            // substring test on PubSub, which defaults to "N", so a value like "PS" is both
            // publishable and subscribable.
            return LocateObject(className).PubSub.Contains("S");
        }

        public bool IsSubscribableAttribute(string className, string attributeName)
        {
            // Throws when the class is unknown or the attribute is not defined on the class or any
            // of its ancestors.
            return LocateAllAttribute(className)[attributeName].PubSub.Contains("S");
        }

        public bool IsPublishableObject(string className)
        {
            return LocateObject(className).PubSub.Contains("P");
        }

        public bool IsPublishableAttribute(string className, string attributeName)
        {
            return LocateAllAttribute(className)[attributeName].PubSub.Contains("P");
        }

        public bool IsSubscribableInteraction(string interactionName)
        {
            return LocateInteraction(interactionName).PubSub.Contains("S");
        }

        public bool IsPublishableInteraction(string interactionName)
        {
            return LocateInteraction(interactionName).PubSub.Contains("P");
        }

        public bool IsAttributesValid(string className, Dictionary<string, string> AttributeDict)
        {
            // Check whether Attribute <attributeName> is avaliable in Class <className>:
            // 1) The attribute pair is belongs to the object(i.e. the Key of the pair should be 
            // one of the attribute name of the object, found in codebook)
            return AttributeDict.All(d => LocateAllAttribute(className).ContainsKey(d.Key));
        }

        public bool IsParameterValid(string interactionName, Dictionary<string, string> ParamDict)
        {
            // The set of names must match exactly. Every inherited or declared parameter must be
            // present and no extra keys are allowed, so a supplied dictionary with one missing and
            // one unknown key fails on the count check.
            return LocateAllParameter(interactionName).All(d => ParamDict.ContainsKey(d.Key)) 
                && LocateAllParameter(interactionName).Count == ParamDict.Count;
        }
        #endregion

        #region Private Methods

        public bool ContainObject(string superClassName, string childClassName)
        {
            // Check whether Class <childClassName> is the sub-classof OR the SAME as <superClassName>
            // e.g. Check whether HLAObjectRoot.HLAObject.Food is the sub-classof HLAObjectRoot.HLAObject
            // Return true when the ChildClass is a SubClass of SuperClass; return false if not

            // Method 1: Determine whether the childClassName is the child-string of the superClassName

            return CheckSubclass(superClassName, childClassName);
        }

        public bool ContainInteration(string superClassName, string childClassName)
        {
            // Check whether Class <childClassName> is the sub-classof OR the SAME as <superClassName>

            return CheckSubclass(superClassName, childClassName);
        }

        // this method should be called to check whether Class <cc> is the sub-class of OR the SAME as Class <sc>
        bool CheckSubclass(string sc, string cc)
        {
            Console.WriteLine(sc + "\n" + cc);
            // For example, "A.B" against "A.B" or "A.B.C" gives true, while "A.B" against "A.BC" gives false.
            if (sc == cc)
                return true;
            if (sc.Length < cc.Length)        // sc must be less than cc
            {
                if (sc == cc.Substring(0, sc.Length))
                {
                    // If sc string is the prefix of cc string, continue to check whether it has a new branch:
                    // if it has a new branch, return true, otherwise return false
                    if (cc[sc.Length] == '.')
                    {
                        // success
                        return true;
                    }
                    else
                    {
                        // Not a branch
                        return false;
                    }
                }
            }
            return false;
        }

        Dictionary<string, HLAAttribute> LocateAllAttribute(string classTypeName)
        {
            //Locate the Class Type that you request for, and return all the attributes.
            //1) Strip the 'argumentName' by "." to get the iterative path.
            //2) Search the class layer-by-layer, each time you go to one layer you will get 2 dictionaries:
            //      one for the last layer's attribute and one for the classes within the current layer
            //      in the end-of-each-loop it will merge the two dictionaries into 1 and pass it down to the next loop.

            if (!ContainObject(classTypeName))
                throw new Exception($"In Function LocateAllAttribute: Cannot find {classTypeName} in the codebook!");
            
            // The dictionary starts with the root's attributes, then each level along the path is
            // merged in. On a duplicate name, ToLookup plus First keeps the entry met first, so an
            // ancestor's definition wins over a subclass's.
            Dictionary<string, HLAAttribute> TreasureDict = new Dictionary<string, HLAAttribute>();
            var CurrentClass = HLARootObject;
            var classList = classTypeName.Split('.').ToList();
            //Linq syntax: Issue-free linq syntax to extract the package-wide Attribute
            TreasureDict =
                Enumerable.ToLookup(TreasureDict.Concat(CurrentClass.Attribute), x => x.Key, x => x.Value)
                .ToDictionary(x => x.Key, g => g.First());

            foreach (var className in classList)
            {
                CurrentClass = CurrentClass.SubClass[className];
                TreasureDict =
                        Enumerable.ToLookup(TreasureDict.Concat(CurrentClass.Attribute), x => x.Key, x => x.Value)
                        .ToDictionary(x => x.Key, g => g.First());
            }
            return TreasureDict;
        }

        Dictionary<string, HLAParameter> LocateAllParameter(string interactionName)
        {
            //Locate the Class Type that you request for, and return all the attributes.
            //1) Strip the 'argumentName' by "." to get the iterative path.
            //2) Search the class layer-by-layer, each time you go to one layer you will get 2 dictionaries:
            //      one for the last layer's attribute and one for the classes within the current layer
            //      in the end-of-each-loop it will merge the two dictionaries into 1 and pass it down to the next loop.

            if (!ContainInteration(interactionName))
                throw new Exception($"In Function LocateAllAttribute: Cannot find {interactionName} in the codebook!");

            Dictionary<string, HLAParameter> TreasureDict = new Dictionary<string, HLAParameter>();
            var CurrentClass = HLARootInteration;
            var classList = interactionName.Split('.').ToList();
            //Linq syntax: Issue-free linq syntax to extract the package-wide Attribute
            TreasureDict =
                Enumerable.ToLookup(TreasureDict.Concat(CurrentClass.Parameter), x => x.Key, x => x.Value)
                .ToDictionary(x => x.Key, g => g.First());

            foreach (var className in classList)
            {
                CurrentClass = CurrentClass.SubClass[className];
                TreasureDict =
                        Enumerable.ToLookup(TreasureDict.Concat(CurrentClass.Parameter), x => x.Key, x => x.Value)
                        .ToDictionary(x => x.Key, g => g.First());
            }
            return TreasureDict;
        }

        HLAObject RecursiveLocateObject(HLAObject hlaobject, List<string> classList)
        {
            // The single-element case is handled before the null check, so a null hlaobject with
            // one name left throws instead of returning null. An empty list never reaches this
            // point from LocateObject, because Split always yields at least one element.
            if (classList.Count == 1)
            {
                return hlaobject.SubClass[classList[0]];
            }
            //Terminal condition; hlaobject should never be null(protection)
            else if (hlaobject == null)
            {
                return null;
            }
            //Recursive step
            else
            {
                return RecursiveLocateObject(hlaobject.SubClass[classList[0]], classList.GetRange(1, classList.Count - 1));
            }
        }

        HLAObject LocateObject(string className)
        {
            List<string> classList = className.Split('.').ToList();
            return RecursiveLocateObject(HLARootObject, classList);
        }

        HLAAttribute LocateAttribute(string className)
        {
            List<string> classList = className.Split('.').ToList();
            // The last path element is the attribute name, and the rest is the class path. A
            // one-element path passes an empty list to the recursion, which then indexes position
            // 0 of that empty list and throws.
            return RecursiveLocateObject(HLARootObject, classList.GetRange(0, classList.Count - 1)).Attribute[classList[classList.Count - 1]];
        }

        HLAInteraction LocateInteraction(string className)
        {
            List<string> classList = className.Split('.').ToList();
            return RecursiveLocateInteraction(HLARootInteration, classList);
        }

        HLAParameter LocateParameter(string className)
        {
            List<string> classList = className.Split('.').ToList();
            // The last path element is the parameter name. It is looked up only on the final
            // class, not on its ancestors.
            return RecursiveLocateInteraction(HLARootInteration, classList.GetRange(0, classList.Count - 1)).Parameter[classList[classList.Count - 1]];
        }

        HLAInteraction RecursiveLocateInteraction(HLAInteraction hlainter, List<string> classList)
        {
            if (classList.Count == 1)
            {
                return hlainter.SubClass[classList[0]];
            }
            //Terminal condition; hlaobject should never be null(protection)
            else if (hlainter == null)
            {
                return null;
            }
            //Recursive step
            else
            {
                return RecursiveLocateInteraction(hlainter.SubClass[classList[0]], classList.GetRange(1, classList.Count - 1));
            }
        }

        /// <summary>
        /// Walks the path from the root and returns false at the first missing level. Each element
        /// must be a direct child of the previous one.
        /// </summary>
        bool ContainClass(HLAObject superClass, string childClassName)
        {
            var classVector = childClassName.Split('.').ToList();
            foreach (var s in classVector)
            {
                if (superClass.SubClass.ContainsKey(s))
                    superClass = superClass.SubClass[s];
                else
                    return false;
            }
            return true;
        }

        bool ContainClass(HLAInteraction superClass, string childClassName)
        {
            var classVector = childClassName.Split('.').ToList();
            foreach (var s in classVector)
            {
                if (superClass.SubClass.ContainsKey(s))
                    superClass = superClass.SubClass[s];
                else
                    return false;
            }
            return true;
        }

        bool ContainArgument(string argumentName, string classType)
        {
            //e.g. argumentName = "HLAobjectRoot.LM.aa2"     classType="Object"
            var argumentList = argumentName.Split('.').ToList();

            //Search for whether the argument is an attribute of certain class
            if (classType == OBJECT)
            {
                var lastArgument = argumentList[argumentList.Count - 1];
                var CurrentClass = HLARootObject;
                // Every element except the last is treated as a class name, and the last as the
                // attribute or parameter name. A one-element name therefore only checks the root.
                foreach (var argument in argumentList.GetRange(0, argumentList.Count - 1))
                {
                    // An attribute found on any class along the path counts as a match before
                    // descending further. An inherited attribute is therefore accepted even when
                    // its defining class is an ancestor of the named class.
                    if (CurrentClass.SubClass.ContainsKey(argument))
                    {
                        //Search for attribute before calling into the next layer
                        if (CurrentClass.Attribute.ContainsKey(lastArgument))
                            return true;
                        //If the argument is not an attribute, then call into the next layer
                        CurrentClass = CurrentClass.SubClass[argument];
                    }
                    //Not in the codebook at all
                    else
                        return false;
                }
                //In the last class layer, check if the attribute is included
                if (CurrentClass.Attribute.ContainsKey(lastArgument))
                    return true;
                else
                    return false;
            }
            //Search for whether the argument is an parameter of certain class
            else if (classType == INTERACTION)
            {
                var lastParameter = argumentList[argumentList.Count - 1];
                var CurrentClass = HLARootInteration;
                foreach (var parameter in argumentList.GetRange(0, argumentList.Count - 1))
                {
                    if (CurrentClass.SubClass.ContainsKey(parameter))
                    {
                        //Search for parameter before calling into the next layer
                        if (CurrentClass.Parameter.ContainsKey(lastParameter))
                            return true;
                        //If the parameter is not an attribute, then call into the next layer
                        CurrentClass = CurrentClass.SubClass[parameter];
                    }
                    //Not in the codebook at all
                    else
                        return false;
                }
                //In the last class layer, check if the parameter is included
                if (CurrentClass.Parameter.ContainsKey(lastParameter))
                    return true;
                else
                    return false;
            }
            //Wrong Type
            else
                throw new Exception($"In Codebook Function ContainClass(): No Such Type: {classType}");
        }

        void ParseCodebook(string Path)
        {
            string script;
            if (File.Exists(Path))
            {
                script = File.ReadAllText(Path);
                // The JSON must be an object with "HLARootObject" and "HLARootInteraction" keys. A
                // missing or empty root parses to null and is rejected below.
                BookJObject = JsonConvert.DeserializeObject<JObject>(script);
            }
            else
            {
                throw new FileNotFoundException($"Cannot find codebook file at {Path}");
            }

            HLARootObject = ParseHLAObject(BookJObject["HLARootObject"], OBJECT);
            HLARootInteration = ParseHLAInteraction(BookJObject["HLARootInteraction"], INTERACTION);
            if (HLARootObject == null || HLARootInteration == null)
                throw new Exception("Cannot Parse Codebook!");
        }

        HLAObject ParseHLAObject(JToken jtoken, string name)
        {
            // An empty JSON object yields null. When this happens for a subclass, the null is
            // still stored in SubClass, and later lookups that step into it will throw.
            if (jtoken == null || !jtoken.HasValues)
                return null;
            else
            {
                HLAObject hlaobject = new HLAObject(name);
                JObject jobject = (JObject)jtoken;
                // "Attribute" and "PubSub" are required on every node, since indexing a missing
                // key gives null and the loop or ToString fails. "SubClass" is optional. Duplicate
                // property names cause Dictionary.Add to throw.
                foreach (JToken attrTkn in jobject["Attribute"])
                {
                    JProperty attrProp = (JProperty)attrTkn;
                    // Each attribute entry must be an object with "PubSub" and "DataType" string
                    // values, or the HLAAttribute constructor throws.
                    hlaobject.Attribute.Add(attrProp.Name, new HLAAttribute(attrProp.Name, attrProp.Value.ToObject<Dictionary<string, string>>()));
                }
                hlaobject.PubSub = jobject["PubSub"].ToString();
                if (jobject["SubClass"] != null && jobject["SubClass"].HasValues)
                {
                    foreach (JToken subClassTkn in jobject["SubClass"])
                    {
                        JProperty subClassProp = (JProperty)subClassTkn;
                        hlaobject.SubClass.Add(subClassProp.Name, ParseHLAObject(subClassProp.Value, subClassProp.Name));
                    }
                }
                return hlaobject;
            }
        }

        HLAInteraction ParseHLAInteraction(JToken jtoken, string name)
        {
            if (jtoken == null || !jtoken.HasValues)
                return null;
            else
            {
                HLAInteraction hlaInteraction = new HLAInteraction();
                JObject jobject = (JObject)jtoken;
                foreach (JToken paramTkn in jobject["Parameter"])
                {
                    JProperty paramProp = (JProperty)paramTkn;
                    // Parameter entries only need "DataType". Parameters carry no PubSub, so
                    // publish and subscribe rights are set per interaction only.
                    hlaInteraction.Parameter.Add(paramProp.Name, new HLAParameter(paramProp.Name, paramProp.Value.ToObject<Dictionary<string, string>>()));
                }
                hlaInteraction.PubSub = jobject["PubSub"].ToString();
                if (jobject["SubClass"] != null && jobject["SubClass"].HasValues)
                {
                    foreach (JToken subClassTkn in jobject["SubClass"])
                    {
                        JProperty subClassProp = (JProperty)subClassTkn;
                        hlaInteraction.SubClass.Add(subClassProp.Name, ParseHLAInteraction(subClassProp.Value, subClassProp.Name));
                    }
                }
                return hlaInteraction;
            }
        }
        #endregion

        #region Class
        class HLAAttribute
        {
            public HLAAttribute(string name, Dictionary<string, string> dict)
            {
                this.Name = name;
                this.PubSub = dict["PubSub"];
                this.DataType = dict["DataType"];
            }

            public string Name { get; set; }

            public string DataType { get; set; }

            public string PubSub { get; set; }
        }

        class HLAObject
        {
            public HLAObject(string name)
            {
                this.Name = name;
                this.Attribute = new Dictionary<string, HLAAttribute>();
                // "N" is the default. It contains neither "P" nor "S", so an unset node is neither
                // publishable nor subscribable.
                this.PubSub = "N";
                this.SubClass = new Dictionary<string, HLAObject>();
            }

            public string Name { get; set; }

            public Dictionary<string, HLAAttribute> Attribute { get; }

            public string PubSub { get; set; }

            public Dictionary<string, HLAObject> SubClass { get; set; }
        }

        class HLAParameter
        {
            public HLAParameter(string name, Dictionary<string, string> dict)
            {
                this.Name = name;
                this.DataType = dict["DataType"];
            }

            public string Name { get; set; }

            public string DataType { get; set; }
        }

        class HLAInteraction
        {
            public HLAInteraction()
            {
                this.Parameter = new Dictionary<string, HLAParameter>();
                this.PubSub = "N";
                this.SubClass = new Dictionary<string, HLAInteraction>();
            }

            public Dictionary<string, HLAParameter> Parameter { get; }

            public string PubSub { get; set; }

            public Dictionary<string, HLAInteraction> SubClass { get; set; }
        }
        #endregion
    }
}
