// Stand-in for the Serialize.Linq package, which no registry here serves: it carries a filter lambda
// (parameters, members, captured values, operators and method calls) as bytes and back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Serialize.Linq.Serializers;

namespace Serialize.Linq.Serializers
{
    public class BinarySerializer
    {
        internal byte[] Serialize(Object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        internal Object Deserialize(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}

namespace Serialize.Linq
{
    [Serializable]
    class Node
    {
        public ExpressionType NodeType;
        public Type Type;
        public MemberInfo Member;
        public Object Value;
        public String Name;
        public Boolean LiftedToNull;
        public Node[] Children;
    }

    public class ExpressionSerializer
    {
        readonly BinarySerializer _serializer;

        public ExpressionSerializer(BinarySerializer serializer)
        {
            _serializer = serializer;
        }

        public byte[] SerializeBinary(Expression expression)
        {
            return _serializer.Serialize(ToNode(expression));
        }

        public Expression DeserializeBinary(byte[] data)
        {
            return ToExpression((Node)_serializer.Deserialize(data), new Dictionary<String, ParameterExpression>());
        }

        static Node ToNode(Expression expression)
        {
            if (expression == null)
            {
                return null;
            }
            Node node = new Node { NodeType = expression.NodeType, Type = expression.Type };
            switch (expression)
            {
                case LambdaExpression lambda:
                    node.Children = new[] { ToNode(lambda.Body) }.Concat(lambda.Parameters.Select(ToNode)).ToArray();
                    break;
                case ParameterExpression parameter:
                    node.Name = parameter.Name;
                    break;
                case ConstantExpression constant:
                    node.Value = constant.Value;
                    break;
                case MemberExpression member:
                    Node target = ToNode(member.Expression);
                    if (target == null || target.NodeType == ExpressionType.Constant)
                    {
                        // A captured variable or static member is sent as the value it has now.
                        Object owner = target == null ? null : target.Value;
                        node.NodeType = ExpressionType.Constant;
                        node.Value = member.Member is FieldInfo field ? field.GetValue(owner) : ((PropertyInfo)member.Member).GetValue(owner);
                        break;
                    }
                    node.Member = member.Member;
                    node.Children = new[] { target };
                    break;
                case MethodCallExpression call:
                    node.Member = call.Method;
                    node.Children = new[] { ToNode(call.Object) }.Concat(call.Arguments.Select(ToNode)).ToArray();
                    break;
                case UnaryExpression unary:
                    node.Member = unary.Method;
                    node.Children = new[] { ToNode(unary.Operand) };
                    break;
                case BinaryExpression binary:
                    node.Member = binary.Method;
                    node.LiftedToNull = binary.IsLiftedToNull;
                    node.Children = new[] { ToNode(binary.Left), ToNode(binary.Right) };
                    break;
                default:
                    // Any other expression kind, such as a conditional or a new expression, throws
                    // NotSupportedException in this stub, whereas Serialize.Linq carries those
                    // kinds as well.
                    throw new NotSupportedException("Expression not supported: " + expression.NodeType);
            }
            return node;
        }

        static Expression ToExpression(Node node, Dictionary<String, ParameterExpression> parameters)
        {
            if (node == null)
            {
                return null;
            }
            Expression[] children = (node.Children ?? new Node[0]).Select(child => ToExpression(child, parameters)).ToArray();
            switch (node.NodeType)
            {
                case ExpressionType.Lambda:
                    return Expression.Lambda(node.Type, children[0], children.Skip(1).Cast<ParameterExpression>());
                case ExpressionType.Parameter:
                    if (!parameters.TryGetValue(node.Name, out ParameterExpression parameter))
                    {
                        parameters[node.Name] = parameter = Expression.Parameter(node.Type, node.Name);
                    }
                    return parameter;
                case ExpressionType.Constant:
                    return Expression.Constant(node.Value, node.Type);
                case ExpressionType.MemberAccess:
                    return Expression.MakeMemberAccess(children[0], node.Member);
                case ExpressionType.Call:
                    return Expression.Call(children[0], (MethodInfo)node.Member, children.Skip(1));
            }
            if (children.Length == 1)
            {
                return Expression.MakeUnary(node.NodeType, children[0], node.Type, (MethodInfo)node.Member);
            }
            return Expression.MakeBinary(node.NodeType, children[0], children[1], node.LiftedToNull, (MethodInfo)node.Member);
        }
    }
}
