/*
 * An expression visitor that walks a whole tree and raises FoundIncompatible when it meets a
 * dynamic node, a constant whose type is DateTime, generic or a class, or a method call whose
 * instance is a constant.
 */
using System;
using System.Linq.Expressions;

namespace Galbemex.UI.WPF.Scripting
{
    public class CompileToMethodCompatibleExpression : ExpressionVisitor
    {
        /// <summary>
        /// Never reset, so one visitor reports on every tree it has visited; a fresh instance is
        /// needed for each separate check.
        /// </summary>
        private bool _foundIncompatible;

        protected override Expression VisitDynamic(DynamicExpression node)
        {
            _foundIncompatible = true;
            return base.VisitDynamic(node);
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Type == typeof(DateTime))
                _foundIncompatible = true;
            if (node.Type.IsGenericType)
                _foundIncompatible = true;
            // IsClass includes string, so Constant("x") sets the flag while Constant(5) does not.
            if (node.Type.IsClass)
                _foundIncompatible = true;

            return base.VisitConstant(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // Handle calls to member-methods
            if (node.Object != null && node.Object as ConstantExpression != null)
                _foundIncompatible = true;

            // The base call still visits the target and the arguments, so nested nodes are checked
            // too.
            return base.VisitMethodCall(node);
        }

        public bool FoundIncompatible { get { return _foundIncompatible; } }

    }
}
