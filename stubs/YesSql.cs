// Stand-in for YesSql's session and queries: each query runs its predicates on index rows built from
// the in-memory content store. Text matching ignores case, as SQL's LIKE does with the usual collations.
using System.Linq.Expressions;
using System.Reflection;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Records;

namespace YesSql
{
    public interface ISession
    {
        IQuery<T, TIndex> Query<T, TIndex>() where T : class where TIndex : class;
    }

    public interface IQuery<T, TIndex> where T : class where TIndex : class
    {
        /// <summary>Adds a filter that every result must pass; each call narrows this same query.</summary>
        IQuery<T, TIndex> With<TOtherIndex>(Expression<Func<TOtherIndex, bool>> predicate) where TOtherIndex : class;

        IQuery<T, TIndex> Take(int count);

        Task<IEnumerable<T>> ListAsync();
    }

    public sealed class Session : ISession
    {
        private readonly InMemoryContentStore _store;

        public Session(InMemoryContentStore store) => _store = store;

        public IQuery<T, TIndex> Query<T, TIndex>() where T : class where TIndex : class
        {
            if (typeof(T) != typeof(ContentItem) || typeof(TIndex) != typeof(ContentItemIndex))
            {
                throw new NotSupportedException("Only content items by ContentItemIndex are stored.");
            }

            var rows = _store.Items.Select(item => ((T)(object)item, (TIndex)(object)new ContentItemIndex
            {
                ContentItemId = item.ContentItemId,
                ContentType = item.ContentType,
                DisplayText = item.DisplayText,
                Latest = item.Latest,
                Published = item.Published,
            }));

            return new Query<T, TIndex>(rows);
        }
    }

    internal sealed class Query<T, TIndex> : IQuery<T, TIndex> where T : class where TIndex : class
    {
        private readonly List<Func<TIndex, bool>> _predicates = [];
        private readonly IEnumerable<(T Document, TIndex Index)> _rows;
        private int _count = int.MaxValue;

        public Query(IEnumerable<(T Document, TIndex Index)> rows) => _rows = rows;

        public IQuery<T, TIndex> With<TOtherIndex>(Expression<Func<TOtherIndex, bool>> predicate) where TOtherIndex : class
        {
            // The cast only works when TOtherIndex is the query's own index type, here
            // ContentItemIndex, whereas YesSql's With can move the query on to another index.
            var compiled = ((Expression<Func<TIndex, bool>>)(object)new IgnoreCaseContains().Visit(predicate)).Compile();
            _predicates.Add(compiled);
            return this;
        }

        public IQuery<T, TIndex> Take(int count)
        {
            _count = count;
            return this;
        }

        public Task<IEnumerable<T>> ListAsync() => Task.FromResult<IEnumerable<T>>(_rows
            .Where(row => _predicates.All(predicate => predicate(row.Index)))
            .Take(_count)
            .Select(row => row.Document)
            .ToList());
    }

    internal sealed class IgnoreCaseContains : ExpressionVisitor
    {
        private static readonly MethodInfo Contains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
        private static readonly MethodInfo ContainsWithComparison =
            typeof(string).GetMethod(nameof(string.Contains), [typeof(string), typeof(StringComparison)])!;

        protected override Expression VisitMethodCall(MethodCallExpression node) => node.Method == Contains
            ? Expression.Call(Visit(node.Object)!, ContainsWithComparison, Visit(node.Arguments[0]),
                Expression.Constant(StringComparison.OrdinalIgnoreCase))
            : base.VisitMethodCall(node);
    }
}

namespace YesSql.Services
{
    public static class StringQueryExtensions
    {
        public static bool IsIn(this string value, IEnumerable<string> values) => values.Contains(value);
    }
}
