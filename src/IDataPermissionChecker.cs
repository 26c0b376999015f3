using VALRELIO.Runtime.Biz;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.DataObject.Domain;
using VALRELIO.Runtime.DataObject.Entities;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限数据检查器接口定义
    /// </summary>
    public interface IDataPermissionChecker
    {

        /// <summary>
        /// 添加独立查询期间的权限检查条件
        /// </summary>
        /// <param name="conditionInfo">独立查询条件，作为输出参数</param>
        void AppendPermissionConditionForRead(IExtendConditionInfo conditionInfo);

        /// <summary>
        /// 对传入的实体对象或者实体数据集进行数据权限检查
        /// </summary>
        /// <param name="value">待检查的实体对象或者实体数据集</param>
        /// <param name="throwOnFailure">若检查失败是否抛出异常，true则抛出异常，false则返回false</param>
        /// <returns>若检查通过则返回true，否则根据throwOnFailure的值进行处理</returns>
        bool PersistentDemand(object value, bool throwOnFailure);

        /// <summary>
        /// 进入安全权限上下文
        /// </summary>
        void EnterSafePermissionScope();

        /// <summary>
        /// 退出全权权限上下文
        /// </summary>
        void LeaveSafePermissionScope();

    }
}
