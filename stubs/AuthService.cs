// 替身（stand-in）：VALRELIO 授权服务（VALRELIO.Auth.Service）：宿主授予的权限与数据权限条件。
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VALRELIO.Auth.Service
{
    public enum AuthConditionRelation
    {
        AND,
        OR,
        Equal,
        Divergent,
        Greater,
        GreaterThan,
        Inferior,
        InferiorThan,
        In,
        NotIn,
        Test,
        Extended,
        StudyExpression,
        BEYOND,
        InterSect,
        NotOperator
    }

    public enum AuthorizeDataState
    {
        ConditionUnlimited,
        ConditionRelativePermission,
        ConditionImpossible
    }

    /// <summary>
    /// 条件链上的一环：与前一环以 Relation 连接
    /// </summary>
    public interface IAuthRelation
    {
        AuthConditionRelation Relation { get; }

        IAuthRelation Next { get; }

        bool IsFirstCondition { get; }

        bool IsGroup { get; }
    }

    public abstract class AuthRelation : IAuthRelation
    {
        public AuthConditionRelation Relation { get; internal set; }

        public IAuthRelation Next { get; internal set; }

        public bool IsFirstCondition { get; internal set; }

        public abstract bool IsGroup { get; }
    }

    /// <summary>
    /// 条件组
    /// </summary>
    public class AuthorizeConditionGroup : AuthRelation
    {
        private AuthRelation _last;

        public AuthRelation FirstCondition { get; private set; }

        public override bool IsGroup
        {
            get { return true; }
        }

        /// <summary>
        /// 以 relation（AND 或 OR）把条件或条件组接在链尾
        /// </summary>
        public AuthorizeConditionGroup Add(AuthConditionRelation relation, AuthRelation item)
        {
            item.Relation = relation;
            if (_last == null)
            {
                item.IsFirstCondition = true;
                FirstCondition = item;
            }
            else
            {
                _last.Next = item;
            }
            _last = item;
            return this;
        }

        internal IEnumerable<AuthorizeCondition> AllConditions()
        {
            for (IAuthRelation current = FirstCondition; current != null; current = current.Next)
            {
                var group = current as AuthorizeConditionGroup;
                foreach (var condition in group != null ? group.AllConditions() : new[] { (AuthorizeCondition)current })
                {
                    yield return condition;
                }
            }
        }
    }

    public class OptRuleLabel
    {
        public int LabelId { get; set; }
    }

    public class OptRuleInfo
    {
        public OptRuleLabel Label { get; set; } = new OptRuleLabel();
    }

    /// <summary>
    /// 数据权限条件：属性路径 Operater、关系 OP 与原始值
    /// </summary>
    public class AuthorizeCondition : AuthRelation
    {
        private readonly string _value;

        public AuthorizeCondition(string operater, AuthConditionRelation op, string value)
        {
            Operater = operater;
            OP = op;
            _value = value;
        }

        public string Operater { get; private set; }

        public AuthConditionRelation OP { get; private set; }

        /// <summary>
        /// 值是否为变量（由脚本求值）
        /// </summary>
        public bool IsVariableCondition { get; set; }

        public OptRuleInfo OptRuleInfo { get; set; } = new OptRuleInfo();

        public AuthorizeInfo Root { get; internal set; }

        public override bool IsGroup
        {
            get { return false; }
        }

        public string GetConditionValue()
        {
            return _value;
        }
    }

    /// <summary>
    /// 用户在授权项上的授权信息
    /// </summary>
    public class AuthorizeInfo
    {
        private AuthorizeConditionGroup _conditions;

        public bool Permission { get; set; }

        public bool AllAccept { get; set; }

        public AuthorizeDataState DataState { get; set; }

        /// <summary>
        /// 条件所针对的实体全名
        /// </summary>
        public string TypeName { get; set; }

        public AuthorizeConditionGroup Conditions
        {
            get { return _conditions; }
            set
            {
                _conditions = value;
                foreach (var condition in value == null ? new AuthorizeCondition[0] : value.AllConditions())
                {
                    condition.Root = this;
                }
            }
        }

        /// <summary>
        /// 条件用到的属性路径
        /// </summary>
        public string[] Operators
        {
            get { return _conditions == null ? new string[0] : _conditions.AllConditions().Select(c => c.Operater).Distinct().ToArray(); }
        }
    }

    /// <summary>
    /// 授权服务：按用户与授权项全名（表单全名.授权项名）保存宿主授予的授权信息
    /// </summary>
    public class AuthOptService
    {
        private static readonly ConcurrentDictionary<string, AuthorizeInfo> _grants = new ConcurrentDictionary<string, AuthorizeInfo>();

        public static void Grant(string userId, string authItemCode, AuthorizeInfo authorizeInfo)
        {
            _grants[userId + "|" + authItemCode] = authorizeInfo;
        }

        public AuthorizeInfo GetUserAuthorizeInfo(string userId, string authItemCode)
        {
            AuthorizeInfo info;
            return _grants.TryGetValue(userId + "|" + authItemCode, out info) ? info : null;
        }

        public bool GetUserOptPermission(string userId, string authItemCode)
        {
            AuthorizeInfo info = GetUserAuthorizeInfo(userId, authItemCode);
            return info != null && info.Permission;
        }
    }
}
