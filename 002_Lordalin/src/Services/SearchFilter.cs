/*
 * Pairs a search field, a value and a conditional in one positional record compared by value.
 */
namespace Lordalin.Services;

public record SearchFilter(SearchField Field, string Value, SearchConditional Conditional);
