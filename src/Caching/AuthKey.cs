/*
 * Defines cache keys for authorization lookups. A base key holds the business component name, and
 * three subclasses cover function-item, operation and UI-object permissions. Equality compares the
 * runtime type and a '$'-joined key string built by ToKeyString, which each subclass extends with
 * its own fields. GetHashCode folds those same fields in with an XOR-then-multiply-by-29 step.
 */
using System.Diagnostics;

namespace VALRELIO.Auth.Permission.Caching
{
    /// <summary>
    /// 授权对象的Key
    /// </summary>
    [DebuggerDisplay("AuthKey: [{BizComponentName}]")]
    public abstract class AuthKey
    {
        /// <summary>
        /// 模块代码
        /// </summary>
        private string _bizComponentName;

        /// <summary>
        /// 模块代码
        /// </summary>
        public string BizComponentName
        {
            get { return _bizComponentName; }
            set { _bizComponentName = value; }
        }

        /// <summary>
        /// Only the component name feeds the base hash; subclasses start from this value and mix in
        /// their own fields.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 29 * HashCodeUtility.GetHashCode(_bizComponentName);
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            // Comparing GetType rather than using 'is' keeps keys of different subclasses unequal
            // even when their key strings coincide; the string comparison then covers every field
            // the subclass includes.
            return obj != null
                && obj.GetType() == GetType()
                && ((AuthKey)obj).ToKeyString() == ToKeyString();
        }

        /// <summary>
        /// Subclasses append their fields after '$' separators; a null field becomes an empty
        /// segment there, because string concatenation treats null as empty.
        /// </summary>
        internal virtual string ToKeyString()
        {
            return _bizComponentName;
        }
    }

    /// <summary>
    /// 授权项的Key
    /// <para>功能权限的Key，用于功能权限判断</para>
    /// </summary>
    [DebuggerDisplay("BizCompAuthKey: [{BizComponentName}, {AuthItemName}]")]
    public class BizCompAuthKey : AuthKey
    {
        /// <summary>
        /// 授权项编码，作为级联授权时与操作权限之前的分界规则
        /// </summary>
        private string _authItemName;

        /// <summary>
        /// 授权项编码
        /// </summary>
        public string AuthItemName
        {
            get { return _authItemName; }
            set { _authItemName = value; }
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // With base hash h and item hash a, the result is 29 * (h ^ a); the multiply spreads
            // the bits, so the order in which fields are mixed affects the value.
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_authItemName));
            return hashCode;
        }

        internal override string ToKeyString()
        {
            // A component 'C' and an item 'I' give the key string 'C$I'.
            return base.ToKeyString() + "$" + _authItemName;
        }
    }

    /// <summary>
    /// 操作授权对象的Key
    /// <para>操作级权限的Key，用于UIAction的显隐判断，操作判断</para>
    /// </summary>
    [DebuggerDisplay("OperationAuthKey: [{BizComponentName}, {MetadataName}, {OperationName}]")]
    public class OperationAuthKey : AuthKey
    {
        /// <summary>
        /// 操作名称
        /// </summary>
        private string _operationName;

        /// <summary>
        /// 元数据名称
        /// </summary>
        private string _metadataName;

        /// <summary>
        /// 操作名称
        /// </summary>
        public string OperationName
        {
            get { return _operationName; }
            set { _operationName = value; }
        }

        /// <summary>
        /// 元数据名称
        /// </summary>
        public string MetadataName
        {
            get { return _metadataName; }
            set { _metadataName = value; }
        }

        public override int GetHashCode()
        {
            var hashCode = base.GetHashCode();
            // The metadata name is mixed before the operation name.
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_metadataName));
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_operationName));
            return hashCode;
        }

        internal override string ToKeyString()
        {
            // Yields component$metadata$operation; for example, 'C', 'M' and 'Save' give
            // 'C$M$Save'.
            return base.ToKeyString() + "$" + _metadataName + "$" + _operationName;
        }
    }

    /// <summary>
    /// UI对象授权的Key
    /// <para>UI对象级权限的Key，用于Page和Area的显隐判断</para>
    /// </summary>
    [DebuggerDisplay("UIObjectAuthKey: [{BizComponentName}, {PageName}, {PageAction}, {PageState}]")]
    public class UIObjectAuthKey : AuthKey
    {
        /// <summary>
        /// 页面状态
        /// </summary>
        private string _pageState;

        /// <summary>
        /// 页面名称
        /// </summary>
        private string _pageName;

        /// <summary>
        /// 页面动作
        /// <para>有页面动作是视图，没有页面动作是区域</para> 
        /// </summary>
        private string _pageAction;

        /// <summary>
        /// 页面状态
        /// </summary>
        public string PageState
        {
            get { return _pageState; }
            set { _pageState = value; }
        }

        /// <summary>
        /// 页面名称
        /// </summary>
        public string PageName
        {
            get { return _pageName; }
            set { _pageName = value; }
        }

        /// <summary>
        /// 页面动作
        /// <para>有页面动作是视图，没有页面动作是区域</para> 
        /// </summary>
        public string PageAction
        {
            get { return _pageAction; }
            set { _pageAction = value; }
        }

        public override int GetHashCode()
        {
            var hashCode = base.GetHashCode();
            // Fields are mixed in the order page name, page state, page action.
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_pageName));
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_pageState));
            hashCode = 29 * (hashCode ^ HashCodeUtility.GetHashCode(_pageAction));
            return hashCode;
        }

        internal override string ToKeyString()
        {
            // Produces component$page$action$state; an area key with no page action leaves an
            // empty segment, as in 'C$P$$S'.
            return base.ToKeyString() + "$" + _pageName + "$" + _pageAction + "$" + _pageState;
        }
    }
}
