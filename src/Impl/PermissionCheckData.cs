/*
 * Carries the result of translating data-permission rules: a script condition, its named
 * arguments, complex-check entries and the property names involved. It also holds a structured
 * Condition and a query join snippet, both of which can be set after construction.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.EntityService.Conditions;

namespace VALRELIO.Auth.Permission.Impl
{
    internal class PermissionCheckData
    {
        #region private fields

        private string[] _propertyNames;

        private Condition _condition;
        private string _scriptCondition;
        private IDictionary<string, object> _arguments;
        private IList<ComplexCheckData> _complexCheckingData;

        /// <summary>
        /// Set through its public setter; nothing here fills it.
        /// </summary>
        private string _authQueryPermissionJoinSnippet;
        #endregion

        #region properties
        public string[] PropertyNames
        {
            get { return _propertyNames; }
        }

        public Condition Condition
        {
            get { return _condition; }
            internal set { _condition = value; }
        }
        public string ScriptCondition
        {
            get { return _scriptCondition; }
        }

        public IDictionary<string, object> Arguments
        {
            get { return _arguments; }
        }

        public IList<ComplexCheckData> ComplexCheckingData
        {
            get { return _complexCheckingData; }
        }

        #endregion

        #region ctor
        /// <summary>
        /// Leaves every field null; only Condition and AuthQueryPermissionJoinSnippet can be set
        /// later.
        /// </summary>
        internal PermissionCheckData()
        {

        }

        /// <summary>
        /// Stores the given references as they are, so later changes to the passed dictionary or
        /// list are visible through these properties.
        /// </summary>
        internal PermissionCheckData(string scriptCondition, IDictionary<string, object> arguments, IList<ComplexCheckData> complexCheckingData, string[] propertyNames)
        {
            _propertyNames = propertyNames;
            _arguments = arguments;
            _scriptCondition = scriptCondition;
            _complexCheckingData = complexCheckingData;
        }

        #endregion
        /// <summary>
        /// Gets or sets the auth query permission join snippet.
        /// </summary>
        /// <value>The auth query permission join snippet.</value>
        public string AuthQueryPermissionJoinSnippet
        {
            get { return _authQueryPermissionJoinSnippet; }
            set { _authQueryPermissionJoinSnippet = value; }
        }
    }
}
