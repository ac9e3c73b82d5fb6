/*
 * Tests Promise chaining and Promise.All without a server or frames. Every callback here runs
 * synchronously, during the Accept or Reject call that settles its source.
 */
using System.Collections.Generic;
using Xunit;

namespace SOLBENIX.Tests
{
  public class PromiseTests
  {
    [Fact]
    public void ChainsRunWhenTheSourceSettles()
    {
      var source = new Promise<int, Error>();
      var doubled = source.Then(x => Result<int, Error>.Ok(x * 2));
      // Returning a promise rejected with T-1 makes failed reject, so the Catch below recovers
      // with -1.
      var failed = doubled.Then(x => new Promise<int, Error>(new Error("no", "T-1")));
      var recovered = failed.Catch(err => Result<int, Error>.Ok(-1));
      List<int> values = null;
      // All keeps input order, so the list is doubled's 42, then recovered's -1.
      Promise<int, Error>.All(new List<Promise<int, Error>> { doubled, recovered }).Then(v => { values = v; });
      int first = 0, second = 0;
      var branched = false;
      // Both branches get 42, so second is 42 + 1 = 43, and the promise Branch returns still
      // reaches Then.
      doubled.Branch(x => { first = x; }, x => { second = x + 1; }).Then(_ => { branched = true; });

      // Nothing has settled yet, so no callback has run.
      Assert.Null(values);
      source.Accept(21);

      Assert.Equal(new List<int> { 42, -1 }, values);
      Assert.Equal(42, first);
      Assert.Equal(43, second);
      Assert.True(branched);
    }

    [Fact]
    public void AllRejectsWithTheFirstRejectionAndTheFirstSettlementWins()
    {
      var a = new Promise<int, Error>();
      var b = new Promise<int, Error>();
      Error error = null;
      Promise<int, Error>.All(new List<Promise<int, Error>> { a, b }).Then(v => { }, e => { error = e; });
      // b rejects first, so All rejects with T-2, and a's later rejection is ignored.
      b.Reject(new Error("b failed", "T-2"));
      a.Reject(new Error("a failed", "T-3"));
      // Accepting b after it was rejected changes nothing, as the Then on b below shows.
      b.Accept(1);
      Assert.Equal("T-2", error.code);
      List<int> none = null;
      // All over an empty list accepts at once with an empty list.
      Promise<int, Error>.All(new List<Promise<int, Error>>()).Then(v => { none = v; });
      Assert.Empty(none);
      var accepted = false;
      b.Then(v => { accepted = true; }, e => { });
      Assert.False(accepted);
    }
  }
}
