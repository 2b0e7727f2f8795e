/*
 * Rewrites a LINQ expression tree before a query provider receives it, replacing certain method
 * calls with equivalent expressions built from other methods. VisitMethodCall checks each call
 * against a fixed set of cases: DateTime arithmetic, StringEx helpers, static string.Format,
 * Global.Sys2015, IQueryableEx.In and any static IsBetween. It builds the replacement from the
 * visited arguments. Any other call goes to the base visitor, which still visits its children, so
 * nested calls are rewritten too. Some cases read argument values right away through GetValue,
 * compiling and running them at rewrite time.
 */
using System.Linq.Expressions;
using System.Reflection;
using MelviZa.API.Extensions;
using MelviZa.Extensions;
using Microsoft.EntityFrameworkCore;

namespace MelviZa.API.Extensions;

internal sealed class MelviZaExpressionVisitor : ExpressionVisitor
{
  protected override Expression? VisitMethodCall(MethodCallExpression node)
  {
    // The Add cases require a visited target; a call without one matches no case and continues to
    // the checks below.
    if (node.Method.DeclaringType == typeof(DateTime))
    {
      var typedExpression = Visit(node.Object);
      switch (node.Method.Name)
      {
        case "AddYears" when typedExpression is not null:
        case "AddHours" when typedExpression is not null:
        case "AddMinutes" when typedExpression is not null:
        case "AddSeconds" when typedExpression is not null:
        {
          // The date is converted to DateTime? and the amount to int? to fit the same-named
          // DbFunctions method. For overloads taking a double, such as AddHours(1.5), this is a
          // narrowing conversion.
          var method = typeof(DbFunctions).GetMethod(node.Method.Name, [typeof(DateTime?), typeof(int?)]);
          if (method == null)
            throw new Exception($"Impossibile trovare il metodo `{node.Method.Name}`");

          var param0 = Expression.Convert(Visit(node.Arguments[0])!, typeof(int?));
          var expression = Expression.Call(method, Expression.Convert(typedExpression, typeof(DateTime?)), param0);
          // Converting back to DateTime keeps the node's type equal to the original call's, so
          // parent nodes built around it still type-check.
          return Expression.Convert(expression, typeof(DateTime));
        }
        case "ToString":
          // ToString is rebuilt with the visited target and arguments (format, provider) so
          // rewrites below it are kept; the call itself is left for the provider.
          return Expression.Call(typedExpression, node.Method, node.Arguments.Select(arg => Visit(arg)!));
        case "AddMonths" when typedExpression is not null:
        case "AddDays" when typedExpression is not null:
        case "AddMilliseconds" when typedExpression is not null:
        {
          // This is the same rewrite as the group above, for the remaining named Add methods.
          var method = typeof(DbFunctions).GetMethod(node.Method.Name, [typeof(DateTime?), typeof(int?)]);
          if (method == null)
            throw new Exception($"Impossibile trovare il metodo `{node.Method.Name}`");

          var param0 = Expression.Convert(Visit(node.Arguments[0])!, typeof(int?));
          var expression = Expression.Call(method, Expression.Convert(typedExpression, typeof(DateTime?)), param0);
          return Expression.Convert(expression, typeof(DateTime));
        }
        // DateTime.Add(TimeSpan) becomes AddMilliseconds with the span's TotalMilliseconds, so a
        // two-second span gives 2000. That double is narrowed to int?, so spans beyond
        // int.MaxValue milliseconds, about 24.8 days, do not fit.
        case "Add" when typedExpression is not null:
        {
          var method = typeof(DbFunctions).GetMethod(nameof(DbFunctions.AddMilliseconds),
            [typeof(DateTime?), typeof(int?)]);
          if (method == null)
            throw new Exception("Impossibile trovare il metodo `DbFunctions.AddMilliseconds`");

          var param0 = Expression.Convert(
            Expression.Property(Visit(node.Arguments[0])!,
              typeof(TimeSpan).GetProperty("TotalMilliseconds")
              ?? throw new Exception("Impossibile trovare il metodo `TimeSpan.TotalMilliseconds`")),
            typeof(int?));
          var expression = Expression.Call(method, Expression.Convert(typedExpression, typeof(DateTime?)), param0);
          return Expression.Convert(expression, typeof(DateTime));
        }
      }
    }

    // StringEx methods are static with the string first, so Arguments[0] is the string being
    // tested, not node.Object.
    if (node.Method.DeclaringType == typeof(StringEx))
    {
      var typedExpression = Visit(node.Arguments[0])!;
      switch (node.Method.Name)
      {
        // Builds false Or (s == null) Or (s.Trim() == ""). ExpressionType.Or on booleans evaluates
        // both operands, unlike OrElse.
        case "IsEmpty":
        {
          var trimMethod = typeof(string).GetMethod("Trim", Type.EmptyTypes)
                           ?? throw new Exception("Impossibile trovare il metodo `String.Trim`");
          var trimExpression = Expression.Call(typedExpression, trimMethod);

          Expression trimOrNullExp = Expression.Constant(false);
          trimOrNullExp = Expression.MakeBinary(ExpressionType.Or, trimOrNullExp,
            Expression.MakeBinary(ExpressionType.Equal, typedExpression, Expression.Constant(null, typedExpression.Type)));
          trimOrNullExp = Expression.MakeBinary(ExpressionType.Or, trimOrNullExp,
            Expression.MakeBinary(ExpressionType.Equal, trimExpression, Expression.Constant(string.Empty, typedExpression.Type)));

          return trimOrNullExp;
        }
        case "Left":
        {
          MethodInfo? method;
          var startOn = Visit(node.Arguments[1])!;

          // d => d.Substring(0,3)
          if ((method = typeof(string).GetMethod("Substring", [typeof(int), typeof(int)])) != null)
          {
            // For example, Left("abcdef", 3) gives "abc".
            return Expression.Call(typedExpression,
              method,
              Expression.Constant(0, typeof(int)),
              startOn);
          }

          throw new Exception("Impossibile trovare il metodo `String.Substring`");
        }
        case "Right":
        {
          MethodInfo? method;
          var startOn = Visit(node.Arguments[1])!;
          // For example, Right("abcdef", 2) becomes Substring(6 - 2, 2), that is Substring(4, 2),
          // giving "ef".
          var property = Expression.Property(typedExpression, "Length");
          var substringMethodArgument = Expression.MakeBinary(
            ExpressionType.Subtract,
            property,
            startOn);

          // d => d.Substring(d.Length - n, n)
          if ((method = typeof(string).GetMethod("Substring", [typeof(int), typeof(int)])) != null)
          {
            return Expression.Call(typedExpression,
              method,
              substringMethodArgument,
              startOn);
          }

          throw new Exception("Impossibile trovare il metodo `String.Substring`");
        }
        case "Like":
        {
          var typed1Expression = Visit(node.Arguments[1])!;
          var method = typeof(DbFunctionsExtensions).GetMethod("Like",
            [typeof(Microsoft.EntityFrameworkCore.DbFunctions), typeof(string), typeof(string)]);
          if (method == null) throw new Exception("Impossibile trovare il metodo `DbFunctions.Like`");
          // Becomes EF.Functions.Like(s, pattern), passing the EF.Functions instance as a constant
          // for the extension method's first parameter.
          return Expression.Call(method, Expression.Constant(EF.Functions), typedExpression, typed1Expression);
        }
        case "In":
        {
          // The operands swap: s.In(text) becomes text.Contains(s), a substring test, so
          // "b".In("abc") is true.
          var typed1Expression = Visit(node.Arguments[1])!;
          var method = typeof(string).GetMethod("Contains", [typeof(string)]);
          if (method == null) throw new Exception("Impossibile trovare il metodo `String.Contains`");
          return Expression.Call(typed1Expression,
                                 method,
                                 new Expression[] { typedExpression });
        }
        case "ContainsAny":
        {
          var method = typeof(string).GetMethod("Contains", [typeof(string)]);
          if (method == null) throw new Exception("Impossibile trovare il metodo `String.Contains`");

          string[] array;
          // With three arguments, the second is a list and the third its separator, so ("a;b",
          // ";") gives ["a", "b"]. Otherwise, the second argument is a string array. Either way,
          // GetValue evaluates it now, so it must not refer to the query's lambda parameters or
          // compilation fails.
          if (node.Arguments.Count == 3)
          {
            var searchStr = (string)GetValue(Visit(node.Arguments[1])!)!;
            var separatorStr = (string)GetValue(Visit(node.Arguments[2])!)!;
            array = searchStr.Split(separatorStr);
          }
          else
          {
            array = (string[])GetValue(Visit(node.Arguments[1])!)!;
          }

          // Each value adds an Or'd s.Contains(value): for ["a", "b"] the result is false Or
          // s.Contains("a") Or s.Contains("b"). An empty array leaves just false.
          Expression exp = Expression.Constant(false);
          foreach (var v in array)
            exp = Expression.MakeBinary(ExpressionType.Or,
                                        exp,
                                        Expression.Call(typedExpression,
                                                        method,
                                                        Expression.Constant(v, typeof(string)))
                                       );
          return exp;
        }
      }
    }

    // string.Format(format, a, b) becomes format.Replace("{0}", a).Replace("{1}", b), with the
    // first flattened argument used as the format. Only bare {n} markers are replaced, so a marker
    // with a format specifier such as {0:N2} stays as it is.
    if (node.Method.DeclaringType == typeof(string) && node.Method.IsStatic && node.Method.Name == "Format")
    {
      var replaceMethod = typeof(string).GetMethod("Replace", [typeof(string), typeof(string)])
                          ?? throw new Exception("Impossibile trovare il metodo `String.Replace`");
      // The params array overload gives its items one by one; an argument boxed to object is
      // taken unboxed and turned to text with ToString.
      var arguments = node.Arguments
                          .SelectMany(arg => arg is NewArrayExpression array ? array.Expressions : [arg])
                          .Select(arg => Visit(arg is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : arg)!)
                          .Select(arg => arg.Type == typeof(string) ? arg : Expression.Call(arg, "ToString", null))
                          .ToArray();

      var exp = (Expression)Expression.Call(arguments[0],
                                            replaceMethod,
                                            Expression.Constant("{0}"),
                                            arguments[1]);
      // Argument i fills marker {i - 1}, since arguments[0] is the format itself.
      for (var i = 2; i < arguments.Length; i++)
      {
        exp = Expression.Call(exp,
                              replaceMethod,
                              Expression.Constant($"{{{i - 1}}}"),
                              arguments[i]);
      }

      return exp;
    }

    // The call is replaced by Guid.NewGuid().ToString().ToLower().Replace("-", ""), which yields
    // 32 lowercase hex characters with no hyphens.
    if (node.Method.DeclaringType == typeof(Global) && node.Method.IsStatic && node.Method.Name == "Sys2015")
    {
      var newGuidMethod = typeof(Guid).GetMethod("NewGuid")
                          ?? throw new Exception("Impossibile trovare il metodo `Guid.NewGuid`");
      var toStringMethod = typeof(Guid).GetMethod("ToString", Type.EmptyTypes)
                           ?? throw new Exception("Impossibile trovare il metodo `Guid.ToString`");
      var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes)
                          ?? throw new Exception("Impossibile trovare il metodo `Guid.ToLower`");
      var replaceMethod = typeof(string).GetMethod("Replace", [typeof(string), typeof(string)])
                          ?? throw new Exception("Impossibile trovare il metodo `Guid.Replace`");

      return Expression.Call(
        Expression.Call(
          Expression.Call(
            Expression.Call(newGuidMethod),
            toStringMethod),
          toLowerMethod),
          replaceMethod, Expression.Constant("-"), Expression.Constant(""));
    }

    // value.In(query) becomes Enumerable.Contains(query, value), with the element type taken from
    // the visited value.
    if (node.Method.DeclaringType == typeof(IQueryableEx) && node.Method.IsStatic && node.Method.Name == "In")
    {
      var typed0Expression = Visit(node.Arguments[0])!;
      var typed1Expression = Visit(node.Arguments[1])!;
      return Expression.Call(
        typeof(Enumerable),
        "Contains",
        [typed0Expression.Type],
        new Expression[2] { typed1Expression, typed0Expression }
      );
    }

    // Matches any static method named IsBetween, whatever its declaring type, taking value, low
    // and high. The result is true And low.CompareTo(value) <= 0 And value.CompareTo(high) < 0.
    // Low is included and high is not, so 5 between 1 and 5 is false.
    if (node.Method.IsStatic && node.Method.Name == "IsBetween")
    {
      var propType = node.Arguments[0].Type;
      var prop = Visit(node.Arguments[0])!;
      var prop1 = Visit(node.Arguments[1])!;
      var prop2 = Visit(node.Arguments[2])!;

      // CompareTo is looked up on the value's own static type, with a parameter of that type; a
      // type without such an overload, such as a Nullable<T>, throws here.
      var compareToMethod = propType.GetMethod("CompareTo", [propType])
                            ?? throw new Exception("Impossibile trovare il metodo `IComparable.CompareTo`");

      var expression = (Expression)Expression.Constant(true);
      expression = Expression.MakeBinary(ExpressionType.And, expression,
        Expression.LessThanOrEqual(Expression.Call(prop1, compareToMethod, [prop]), Expression.Constant(0)));
      expression = Expression.MakeBinary(ExpressionType.And, expression,
        Expression.LessThan(Expression.Call(prop, compareToMethod, [prop2]), Expression.Constant(0)));

      return expression;
    }

    // Any other call, including a DateTime call that matched no case, is visited normally, so
    // rewrites inside its arguments still apply.
    return base.VisitMethodCall(node);
  }

  /// <summary>
  /// Evaluates an expression locally at rewrite time by boxing it to object, compiling a
  /// parameterless lambda and invoking it once.
  /// </summary>
  private object? GetValue(Expression member)
  {
    var objectMember = Expression.Convert(member, typeof(object));
    return Expression.Lambda<Func<object?>>(objectMember).Compile()();
  }
}
