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
        private bool isModify;

        internal ComplexCheckData()
        {
            
        }

        internal ComplexCheckData(AuthorizeCondition authcondition, PropertysCheckInfo pcinfo, object value, PermissionCheckDataBuilder pcd, bool isModify)
        {
            this.isModify = isModify;
            FullPropertyPath = authcondition.Operater;
            MainEntityInfo = pcd.Entity;
            string key = FullPropertyPath.IndexOf(".") > 0 ? FullPropertyPath.Substring(0, FullPropertyPath.IndexOf(".")) : FullPropertyPath;
            if(pcd.Entity.GetAllLinkProperties().Select(e => e.Name).Contains(key))
            {
                linkPropertyName = key;
                isLinkProperty = true;
                if(pcinfo != null && !pcinfo.ChangePropertyNames.Contains(linkPropertyName))
                {
                    checkFormMain = true;
                    CheckPropertyPath = FullPropertyPath;
                }
                else
                {
                    CheckEntityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(pcd.Entity[linkPropertyName].DataType.FullTypeName);
                    CheckPropertyPath = getCheckPropertyPath(FullPropertyPath, pcd.Entity, authcondition.OP);
                }
            }
            else
            {
                checkFormMain = true;
                CheckPropertyPath = FullPropertyPath;
            }
            if(authcondition.OP == AuthConditionRelation.StudyExpression )
            {
                PartialFilter pfilter = new PartialFilter((PartialFilter)value);
                MainFilter = pfilter.ToFilter(FullPropertyPath);

                PartialFilter pfilterCheck = new PartialFilter((PartialFilter)value);
                if(isLinkProperty && !checkFormMain)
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

        private static string getCheckPropertyPath(string fullpath, IPersistentEntityInfo entityInfo, AuthConditionRelation op)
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

            return fullpath.IndexOf(".") > 0 ? fullpath.Substring(firstPath.Length + 1) : fullpath.Replace(firstPath, "");
        }

        public IPersistentEntityInfo MainEntityInfo { get; set; }
        public IPersistentEntityInfo CheckEntityInfo { get; set; }
        public string PropertyName { get; set; }
        public Filter MainFilter { get; set; }
        public Filter CheckFilter { get; set; }
        public string FullPropertyPath { get; set; }
        public string CheckPropertyPath { get; set; }
        public bool checkFormMain {get;set;}
        public string DataKey { get; set; }
        public bool isLinkProperty {get;set;}
        public string linkPropertyName {get;set;}
        public bool IsModify
        {
            get { return this.isModify; }
        }
    }
}
