/*
 * Accumulates the parts of a permission check for one persistent entity: expression text appended
 * in call order, named arguments, the property names the expression touches, and complex checks
 * that each receive a generated data key. ToPermissionData packs the current state into a
 * PermissionCheckData, copying the property names into a new array.
 */
using VALRELIO.Runtime.Metadata.Model.Entity;
using System.Collections.Generic;
using System.Text;

namespace VALRELIO.Auth.Permission.Impl
{
    /// <summary>
    /// 权限表达式构建器
    /// </summary>
    internal class PermissionCheckDataBuilder
    {
        /// <summary>
        /// 权限表达式构建器
        /// </summary>
        private StringBuilder _expressionBuilder;

        /// <summary>
        /// 复杂 检查权限数据构建器
        /// </summary>
        private IList<ComplexCheckData> _complexCheckingData;

        /// <summary>
        /// 权限参数
        /// </summary>
        private IDictionary<string, object> _arguments;

        /// <summary>
        /// 权限表达式涉及的属性名称
        /// </summary>
        private List<string> _propertyNames;


        private IPersistentEntityInfo _entityInfo;


        public IPersistentEntityInfo Entity { get { return _entityInfo; } }

        /// <summary>
        /// 权限参数个数
        /// </summary>
        public int ArgumentCount { get { return _arguments.Count; } }


        /// <summary>
        /// 构建者
        /// </summary>
        /// <param name="entityInfo"></param>
        public PermissionCheckDataBuilder(IPersistentEntityInfo entityInfo)
        {
            _entityInfo = entityInfo;

            // The capacity of 500 characters only presizes the buffer; longer expressions still
            // grow it.
            _expressionBuilder = new StringBuilder(500);
            _arguments = new Dictionary<string, object>();
            _propertyNames = new List<string>();

            _complexCheckingData = new List<ComplexCheckData>();
        }

        /// <summary>
        /// 添加权限表达式
        /// </summary>
        public void AppendExpression(string expression)
        {
            _expressionBuilder.Append(expression);
        }

        /// <summary>
        /// 添加权限表达式参数
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="value"></param>
        public void AddArgument(string paramName, object value)
        {
            // Dictionary.Add throws ArgumentException on a repeated parameter name, so each
            // argument name can be added only once per builder.
            _arguments.Add(paramName, value);
        }

        /// <summary>
        /// 添加权限表达式涉及的属性名称
        /// </summary>
        /// <param name="propertyNames"></param>
        public void AddPropertyNames(IEnumerable<string> propertyNames)
        {
            _propertyNames.AddRange(propertyNames);
        }

        /// <summary>
        /// 复杂权限匹配
        /// </summary>
        /// <param name="checkData"></param>
        /// <returns></returns>
        public string AddComplexChecking(ComplexCheckData checkData)
        {
            // The key is the property path plus the current count of checks; for example, path
            // 'Org.ID' added as the third check gives 'Org.ID2', so repeated paths get different
            // suffixes.
            var key = checkData.CheckPropertyPath + _complexCheckingData.Count;

            // The key is written back onto the passed object before it is stored, so the caller's
            // instance and the returned string match.
            checkData.DataKey = key;
            _complexCheckingData.Add(checkData);

            return key;
        }

        public PermissionCheckData ToPermissionData()
        {
            return new PermissionCheckData(_expressionBuilder.ToString(), _arguments, _complexCheckingData, _propertyNames.ToArray());
        }
    }
}
