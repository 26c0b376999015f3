/*
 * Describes one authorization condition as two filters: MainFilter applies the condition's full
 * dotted property path to the main entity, and CheckFilter applies it where the check runs. The
 * constructor uses the first path segment and the changed-property info to choose that place,
 * either the main entity or the entity a link property points to. For a linked entity it calls
 * GetCheckPropertyPath to make the path relative to it. Expression conditions reuse a supplied
 * partial filter; other operators build a single condition from the value.
 */
using System;
using System.Linq;

using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model.Entity;

using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;

namespace VALRELIO.Auth.Permission.Impl
{
    internal class ComplexCheckData
    {
        private bool _isModify;

        internal ComplexCheckData()
        {
            
        }

        internal ComplexCheckData(AuthorizeCondition authcondition, PropertysCheckInfo pcinfo, object value, PermissionCheckDataBuilder builder, bool isModify)
        {
            _isModify = isModify;
            FullPropertyPath = authcondition.Operater;
            MainEntityInfo = builder.Entity;
            // First segment of the dotted path, or the whole path when there is no dot; for
            // "Dept.Name" the key is "Dept".
            string key = FullPropertyPath.IndexOf(".") > 0 ? FullPropertyPath.Substring(0, FullPropertyPath.IndexOf(".")) : FullPropertyPath;
            if(builder.Entity.GetAllLinkProperties().Select(e => e.Name).Contains(key))
            {
                LinkPropertyName = key;
                IsLinkProperty = true;
                // With changed-property info given and the link property not among the changes,
                // the condition is checked on the main entity; with no info, or with the link
                // changed, it is checked on the linked entity.
                if(pcinfo != null && !pcinfo.ChangePropertyNames.Contains(LinkPropertyName))
                {
                    CheckFromMain = true;
                    CheckPropertyPath = FullPropertyPath;
                }
                else
                {
                    CheckEntityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(builder.Entity[LinkPropertyName].DataType.FullTypeName);
                    CheckPropertyPath = GetCheckPropertyPath(FullPropertyPath, builder.Entity, authcondition.OP);
                }
            }
            else
            {
                CheckFromMain = true;
                CheckPropertyPath = FullPropertyPath;
            }
            if(authcondition.OP == AuthConditionRelation.StudyExpression )
            {
                // Separate copies of the supplied PartialFilter feed the main and the check
                // filter, so they are not built from one instance; value must be a PartialFilter
                // here or the cast throws.
                PartialFilter pfilter = new PartialFilter((PartialFilter)value);
                MainFilter = pfilter.ToFilter(FullPropertyPath);

                PartialFilter pfilterCheck = new PartialFilter((PartialFilter)value);
                // When checking on the linked entity the expression gets no path prefix; otherwise
                // it is rooted at the check path.
                if(IsLinkProperty && !CheckFromMain)
                    CheckFilter = pfilterCheck.ToFilter();
                else
                    CheckFilter = pfilterCheck.ToFilter(CheckPropertyPath);
            }
            else
            {
                var opType = PersistentUtility.GetOperatorType(authcondition.OP);
                MainFilter = Filter.New(FullPropertyPath, opType, value);
                CheckFilter = Filter.New(CheckPropertyPath, opType, value);
            }
        }

        /// <summary>
        /// Walks the path segment by segment, switching to the linked entity's metadata at each
        /// link property, and returns the path without its first segment. If the last segment is a
        /// link, non-expression conditions get the target's key appended: with key ID, "Dept" gives
        /// "ID" and "Dept.Owner" gives "Owner.ID", while expression conditions get "ID" and
        /// "Owner".
        /// </summary>
        private static string GetCheckPropertyPath(string fullpath, IPersistentEntityInfo entityInfo, AuthConditionRelation op)
        {
            IPropertyInfo property = null;
            var arrayPath = fullpath.Split('.');
            var firstPath = arrayPath[0];
            for(int i = 0; i < arrayPath.Length;i++)
            {
                var path = arrayPath[i];
                property = entityInfo[path];
                if(property is ILinkPropertyInfo)
                {
                    entityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(property.DataType.FullTypeName);
                    if(i == arrayPath.Length - 1)
                    {
                            if(op != AuthConditionRelation.StudyExpression )
                            {
                                return fullpath.IndexOf(firstPath + ".") < 0 ? fullpath.Replace(firstPath, "") + entityInfo.EntityKey.PropertyName :
                                                                    fullpath.Substring(firstPath.Length + 1) + "." + entityInfo.EntityKey.PropertyName;
                            }
                            else
                            {
                                return fullpath.IndexOf(firstPath + ".") < 0 ? entityInfo.EntityKey.PropertyName :
                                                                    fullpath.Substring(firstPath.Length + 1);
                            }
                    }
                }
            }

            // Reached when the last segment is not a link: "Dept.Name" gives "Name".
            return fullpath.IndexOf(".") > 0 ? fullpath.Substring(firstPath.Length + 1) : fullpath.Replace(firstPath, "");
        }

        public IPersistentEntityInfo MainEntityInfo { get; set; }
        public IPersistentEntityInfo CheckEntityInfo { get; set; }
        public string PropertyName { get; set; }
        public Filter MainFilter { get; set; }
        public Filter CheckFilter { get; set; }
        public string FullPropertyPath { get; set; }
        public string CheckPropertyPath { get; set; }
        public bool CheckFromMain {get;set;}
        public string DataKey { get; set; }
        public bool IsLinkProperty {get;set;}
        public string LinkPropertyName {get;set;}
        public bool IsModify
        {
            get { return _isModify; }
        }
    }
}
