using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SOLBENIX
{
    /// <summary>
    /// Promise is a data structure for storing temporary state when operations are
    /// not yet completed.  Promises support the asynchronous programming model,
    /// where **promises** can either be in a _resolved_ state, holding a result of
    /// some computation, or can be in an _unresolved_ state, which is awaiting some
    /// computation.
    /// </summary>
    /// <typeparam name="AcceptT">Value returned when a Promise is resolved</typeparam>
    /// <typeparam name="RejectT">Value returned when a Promise is rejected</typeparam>
    public class Promise<AcceptT, RejectT> where RejectT : Error
    {
        /// <summary>
        /// Both callback lists stay null until a continuation is registered on a still-pending
        /// promise, so a promise that resolves with no listeners never allocates a list.
        /// </summary>
        private List<Action<AcceptT>> _acceptCallbacks = null;
        private List<Action<RejectT>> _rejectCallbacks = null;
        /// <summary>
        /// Once true this never returns to false, and every settling method checks it first, so the
        /// first Resolve, Accept or Reject wins and later calls are ignored.
        /// </summary>
        private bool _resolved = false;
        private Result<AcceptT, RejectT> _value;

        /// <summary>
        /// Create a new unresolved promise
        /// </summary>
        public Promise()
        {
        }

        public Promise(Result<AcceptT, RejectT> result) : this()
        {
            // Resolve is used instead of setting the fields directly, so this follows the same
            // first-settle-wins path as every other settling call.
            Resolve(result);
        }

        /// <summary>
        /// Create a new promise out of another promise. This is useful when you need to "flatten"
        /// promises.
        /// </summary>
        public Promise(Promise<AcceptT, RejectT> promise)
        {
            // The new promise settles with whatever the source promise settles with. If the source
            // is already settled, Then runs the callbacks at once, so this promise is settled
            // before the constructor returns.
            promise.Then(acceptValue => Resolve(Result<AcceptT, RejectT>.Ok(acceptValue)),
                rejectValue => Resolve(Result<AcceptT, RejectT>.Err(rejectValue)));
        }

        /// <summary>
        /// Create a new resolved promise with an accept value
        /// </summary>
        public Promise(AcceptT acceptValue)
        {
            // Settled at construction, so no callbacks can be waiting yet and RunCallbacks is not
            // needed.
            _resolved = true;
            _value = Result<AcceptT, RejectT>.Ok(acceptValue);
        }

        /// <summary>
        /// Create a new resolved promise with a reject value
        /// </summary>
        public Promise(RejectT rejectValue)
        {
            _resolved = true;
            _value = Result<AcceptT, RejectT>.Err(rejectValue);
        }

        /// <summary>
        /// Adds a continuation to this promise and returns a new promise with a different accept type. 
        /// This is useful when you need to sort of transform the accept value before passing it along to the next continuation.
        /// </summary>
        public Promise<NewAcceptT, RejectT> Then<NewAcceptT>(Func<AcceptT, Result<NewAcceptT, RejectT>> accept)
        {
            // A settled promise runs the continuation straight away, on the caller's thread.
            // Nothing is queued and nothing is deferred.
            if (_resolved)
            {
                // A rejected source skips the accept function and passes the same reject value
                // through unchanged. This works because the reject type is shared.
                return _value.Match(acceptValue => new Promise<NewAcceptT, RejectT>(accept(acceptValue)),
                  rejectValue => new Promise<NewAcceptT, RejectT>(rejectValue));
            }
            else
            {
                Promise<NewAcceptT, RejectT> newPromise = new Promise<NewAcceptT, RejectT>();
                // The accept callback is registered before the reject callback. RunCallbacks only
                // runs the list that matches the outcome, so this order does not change which
                // callback fires.
                this.AddAcceptCallback(acceptValue =>
                {
                    newPromise.Resolve(accept(acceptValue));

                });
                this.AddRejectCallback(rejectValue =>
                {
                    newPromise.Reject(rejectValue);
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Adds a continuation to this promise and returns a new promise with different accept and reject types
        /// This is useful when you need to sort of transform the accept and reject values before passing it along to the next continuation.
        /// </summary>
        public Promise<NewAcceptT, NewRejectT> Then<NewAcceptT, NewRejectT>(Func<AcceptT, Result<NewAcceptT, NewRejectT>> accept, Func<RejectT, Result<NewAcceptT, NewRejectT>> reject) where NewRejectT : Error
        {
            // Both outcomes are mapped into the new types, so the returned promise settles with
            // whatever Result the chosen function gives back. A reject function can therefore turn
            // a failure into success.
            if (_resolved)
            {
                return _value.Match(acceptValue => new Promise<NewAcceptT, NewRejectT>(accept(acceptValue)),
                    rejectValue => new Promise<NewAcceptT, NewRejectT>(reject(rejectValue)));
            }
            else
            {
                Promise<NewAcceptT, NewRejectT> newPromise = new Promise<NewAcceptT, NewRejectT>();
                this.AddAcceptCallback(acceptValue =>
                {
                    newPromise.Resolve(accept(acceptValue));
                });
                this.AddRejectCallback(rejectValue =>
                {
                    // Resolve is used rather than Reject because the reject function returns a
                    // full Result, which may be Ok.
                    newPromise.Resolve(reject(rejectValue));
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Adds a continuation to this promise, where the continuation can a promise of a different accept and reject type.
        /// This is useful for when you need to sort of flatten a promise.
        /// </summary>
        public Promise<NewAcceptT, RejectT> Then<NewAcceptT>(Func<AcceptT, Promise<NewAcceptT, RejectT>> accept)
        {
            if (_resolved)
            {
                // The returned promise is built from the promise that accept returns, which
                // flattens one level of nesting. If accept throws here, the exception reaches the
                // caller of Then.
                return _value.Match(acceptValue => new Promise<NewAcceptT, RejectT>(accept(acceptValue)),
                    rejectValue => new Promise<NewAcceptT, RejectT>(rejectValue));
            }
            else
            {
                Promise<NewAcceptT, RejectT> newPromise = new Promise<NewAcceptT, RejectT>();

                // Both forwarding callbacks are created once and shared, so the outer rejection
                // and the inner promise's outcome settle newPromise the same way.
                Action<NewAcceptT> innerAcceptCallback = innerAcceptValue => newPromise.Accept(innerAcceptValue);
                Action<RejectT> innerRejectCallback = innerRejectValue => newPromise.Reject(innerRejectValue);
                this.AddAcceptCallback(acceptValue =>
                {
                    Promise<NewAcceptT, RejectT> innerPromise = accept(acceptValue);
                    // The inner promise may settle later than the outer one. newPromise stays
                    // pending until it does.
                    innerPromise.Then(innerAcceptCallback, innerRejectCallback);
                });
                this.AddRejectCallback(rejectValue =>
                {
                    // An outer rejection skips accept entirely and goes straight to newPromise,
                    // with no inner promise created.
                    innerRejectCallback(rejectValue);
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Adds a continuation to this promise, where the continuation can a promise of a different accept and reject type.
        /// This is useful for when you need to sort of flatten a promise.
        /// </summary>
        public Promise<NewAcceptT, NewRejectT> Then<NewAcceptT, NewRejectT>(Func<AcceptT, Promise<NewAcceptT, NewRejectT>> accept,
          Func<RejectT, Promise<NewAcceptT, NewRejectT>> reject) where NewRejectT : Error
        {
            if (_resolved)
            {
                return _value.Match(acceptValue => new Promise<NewAcceptT, NewRejectT>(accept(acceptValue)),
                    rejectValue => new Promise<NewAcceptT, NewRejectT>(reject(rejectValue)));
            }
            else
            {
                Promise<NewAcceptT, NewRejectT> newPromise = new Promise<NewAcceptT, NewRejectT>();

                Action<NewAcceptT> innerAcceptCallback = innerAcceptValue => newPromise.Accept(innerAcceptValue);
                Action<NewRejectT> innerRejectCallback = innerRejectValue => newPromise.Reject(innerRejectValue);
                this.AddAcceptCallback(acceptValue =>
                {
                    // Whichever function runs, its returned promise is the only thing that settles
                    // newPromise. Once newPromise is settled, any further inner results are
                    // dropped by its own guard.
                    accept(acceptValue).Then(innerAcceptCallback, innerRejectCallback);
                });
                this.AddRejectCallback(rejectValue =>
                {
                    reject(rejectValue).Then(innerAcceptCallback, innerRejectCallback);
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Add an accept callback that doesn't modify the promise's data. Promise stays the same.
        /// </summary>
        public Promise<Unit, RejectT> Then(Action<AcceptT> accept)
        {
            // The returned promise carries no value, only completion. It is accepted with null
            // once accept has returned, and it passes a rejection through unchanged.
            Promise<Unit, RejectT> newPromise = new Promise<Unit, RejectT>();
            Action<AcceptT> acceptCallback = acceptValue =>
            {
              accept(acceptValue);
              // newPromise is accepted only after accept returns. If accept throws, newPromise
              // stays pending.
              newPromise.Accept(null);
            };
            Action<RejectT> rejectCallback = rejectValue => 
            {
                newPromise.Reject(rejectValue);
            };
            if (_resolved)
            {
                // This runs synchronously when the promise is already settled, so newPromise is
                // settled before it is returned.
                _value.Match(acceptCallback, rejectCallback);
            }
            else
            {
                this.AddAcceptCallback(acceptCallback);
                this.AddRejectCallback(rejectCallback);
            }
            return newPromise;
        }

        /// <summary>
        /// Add accept and reject callbacks that don't modify the promise's data.
        /// 
        /// This variant of Then is not as easily chainable, so it returns an already accepted Promise<Unit, Error>,
        /// which developers would normally not chain with Then.
        /// </summary>
        public Promise<Unit, Error> Then(Action<AcceptT> accept, Action<RejectT> reject)
        {
            // The callbacks are attached to this promise. The returned promise is unrelated to
            // their outcome.
            if (_resolved)
            {
                _value.Match(accept, reject);
            }
            else
            {
                this.AddAcceptCallback(accept);
                this.AddRejectCallback(reject);
            }
            // The returned promise is always accepted at once, even while this promise is pending
            // or after a rejection, so chaining on it does not wait for or see the callbacks.
            Promise<Unit, Error> newPromise = new Promise<Unit, Error>();
            newPromise.Accept(null);
            return newPromise;
        }

        /// <summary>
        /// Add a reject callback that has a different reject type than the current promise. So the
        /// reject callback in this variant of catch has to handle **all** reject cases. This variant of
        /// Catch is typically used at the end of a long promise chains, when the developer wants to handle
        /// all the different reject cases. The accept callback of this promise doesn't depend on the Catch's
        /// reject.
        /// </summary>
        public Promise<AcceptT, NewRejectT> Catch<NewRejectT>(Func<RejectT, Result<AcceptT, NewRejectT>> reject) where NewRejectT : Error
        {
            if (_resolved)
            {
                // An accepted value passes through with only the reject type widened. The reject
                // function runs only on a rejection and can recover by returning Ok.
                return _value.Match(
                  acceptValue => new Promise<AcceptT, NewRejectT>(acceptValue),
                  rejectValue => new Promise<AcceptT, NewRejectT>(reject(rejectValue)));
            }
            else
            {
                Promise<AcceptT, NewRejectT> newPromise = new Promise<AcceptT, NewRejectT>();
                // Here the reject callback is registered before the accept callback, the reverse
                // of Then. Only one list ever runs, so the order has no effect on the outcome.
                this.AddRejectCallback(rejectValue =>
                {
                    newPromise.Resolve(reject(rejectValue));
                });
                this.AddAcceptCallback(acceptValue =>
                {
                    newPromise.Accept(acceptValue);
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Add a reject callback that has a different reject type than the current promise. So the
        /// reject callback in this variant of catch has to handle **all** reject cases. This variant of
        /// Catch is typically used at the end of a long promise chains, when the developer wants to handle
        /// all the different reject cases. The accept callback of this promise doesn't depend on the Catch's
        /// reject.
        /// </summary>
        public Promise<AcceptT, NewRejectT> Catch<NewRejectT>(Func<RejectT, Promise<AcceptT, NewRejectT>> reject) where NewRejectT : Error
        {
            if (_resolved)
            {
                return _value.Match(
                    acceptValue => new Promise<AcceptT, NewRejectT>(acceptValue),
                    rejectValue => new Promise<AcceptT, NewRejectT>(reject(rejectValue)));
            }
            else
            {
                Promise<AcceptT, NewRejectT> newPromise = new Promise<AcceptT, NewRejectT>();
                Action<AcceptT> innerAcceptCallback = acceptValue => newPromise.Accept(acceptValue);
                Action<NewRejectT> innerRejectCallback = rejectValue => newPromise.Reject(rejectValue);
                this.AddRejectCallback(rejectValue =>
                {
                    // The recovery promise decides the final outcome. If it is still pending,
                    // newPromise waits for it.
                    reject(rejectValue).Then(innerAcceptCallback, innerRejectCallback);
                });
                this.AddAcceptCallback(acceptValue =>
                {
                    innerAcceptCallback(acceptValue);
                });
                return newPromise;
            }
        }

        /// <summary>
        /// Add a reject callback that doesn't modify the promise's data. The returned promise is accepted
        /// with the accept value, or rejected with a null Error after the reject callback has run.
        /// </summary>
        public Promise<AcceptT, Error> Catch(Action<RejectT> reject)
        {
            // Rejections are widened to the base Error type, and the original value is consumed by
            // the reject callback.
            Promise<AcceptT, Error> newPromise = new Promise<AcceptT, Error>();
            Action<AcceptT> acceptCallback = acceptValue =>
            {
                newPromise.Accept(acceptValue);
            };
            Action<RejectT> rejectCallback = rejectValue =>
            {
                reject(rejectValue);
                // The returned promise is rejected with null rather than the original value, so
                // handlers further down must allow a null Error.
                newPromise.Reject(null);
            };
            if (_resolved)
            {
                _value.Match(acceptCallback, rejectCallback);
            }
            else
            {
                this.AddAcceptCallback(acceptCallback);
                this.AddRejectCallback(rejectCallback);
            }
            return newPromise;
        }

        /// <summary>
        /// Runs two continuations on the accept value of this promise. The returned promise is accepted
        /// once both continuations have completed, or rejected with the first reject value.
        /// </summary>
        /// <param name="branch1">the first action to take if the promise is accepted</param> <param name="branch2">the second action to take if the promise is accepted</param>
        /// <returns>the result of both branch actions</returns>
        public Promise<Unit, RejectT> Branch(Action<AcceptT> branch1, Action<AcceptT> branch2)
        {
            List<Promise<Unit, RejectT>> branches = new List<Promise<Unit, RejectT>>();
            // Each branch gets its own Then continuation on this promise. Both run in registration
            // order when this promise is accepted, and both get the same accept value.
            branches.Add(Then(branch1));
            branches.Add(Then(branch2));
            // The list of Unit values from All is thrown away, leaving only completion or the
            // first rejection. For example, if branch2's promise rejects with E before branch1's
            // completes, the result rejects with E.
            return Promise<Unit, RejectT>.All(branches).Then<Unit, RejectT>(ok => Result<Unit, RejectT>.Ok(null), err => Result<Unit, RejectT>.Err(err));
        }


        /// <summary>
        /// Runs two continuations on the accept value of this promise. The returned promise is accepted
        /// once both continuations have completed, or rejected with the first reject value.
        /// </summary>
        /// <param name="branch1">the first continuation to run if the promise is accepted</param> <param name="branch2">the second continuation to run if the promise is accepted</param>
        /// <returns>the result of both branch actions</returns>
        public Promise<Unit, RejectT> Branch<NewAcceptT>(Func<AcceptT, Promise<NewAcceptT, RejectT>> branch1, Func<AcceptT, Promise<NewAcceptT, RejectT>> branch2)
        {
            List<Promise<NewAcceptT, RejectT>> branches = new List<Promise<NewAcceptT, RejectT>>();
            branches.Add(Then(branch1));
            branches.Add(Then(branch2));
            // Any NewAcceptT values the branches produce are thrown away. Only whether both
            // accepted, or the first reject value, is kept.
            return Promise<NewAcceptT, RejectT>.All(branches).Then<Unit, RejectT>(ok => Result<Unit, RejectT>.Ok(null), err => Result<Unit, RejectT>.Err(err));
        }


        /// <summary>
        /// Runs two continuations on the accept value of this promise. The returned promise is accepted
        /// once both continuations have completed, or rejected with the first reject value.
        /// </summary>
        /// <param name="branch1">the first continuation to run if the promise is accepted</param> <param name="branch2">the second continuation to run if the promise is accepted</param>
        /// <returns>the result of both branch actions</returns>
        public Promise<Unit, RejectT> Branch<NewAcceptT>(Func<AcceptT, Result<NewAcceptT, RejectT>> branch1, Func<AcceptT, Result<NewAcceptT, RejectT>> branch2)
        {
            List<Promise<NewAcceptT, RejectT>> branches = new List<Promise<NewAcceptT, RejectT>>();
            branches.Add(Then(branch1));
            branches.Add(Then(branch2));
            return Promise<NewAcceptT, RejectT>.All(branches).Then<Unit, RejectT>(ok => Result<Unit, RejectT>.Ok(null), err => Result<Unit, RejectT>.Err(err));
        }

        /// <summary>
        /// Resolve a promise given the result value.
        /// </summary>
        public void Resolve(Result<AcceptT, RejectT> result)
        {
            // Only the first settlement is kept. The value is stored and the flag is set before
            // any callback runs, so a callback that reads or re-settles this promise sees it
            // already settled.
            if (!_resolved)
            {
                _resolved = true;
                _value = result;
                this.RunCallbacks();
            }
        }

        /// <summary>
        /// Resolve a promise as accepted with the accept value
        /// </summary>
        public void Accept(AcceptT acceptValue)
        {
            if (!_resolved)
            {
                _resolved = true;
                _value = Result<AcceptT, RejectT>.Ok(acceptValue);
                this.RunCallbacks();
            }
        }

        /// <summary>
        /// Resolve a promise as rejected with a reject value
        /// </summary>
        public void Reject(RejectT rejectValue)
        {
            if (!_resolved)
            {
                _resolved = true;
                _value = Result<AcceptT, RejectT>.Err(rejectValue);
                this.RunCallbacks();
            }
        }

        /// <summary>
        /// Callbacks run synchronously, in the order they were registered, on whatever thread
        /// settles the promise. The lists are never cleared; they are left alone after settlement
        /// because later Then calls go down the _resolved path instead of adding to them.
        /// </summary>
        private void RunCallbacks()
        {

            _value.Match(
                acceptValue =>
                {
                    if (_acceptCallbacks != null)
                    {
                        // If a callback throws, the rest of the list is skipped and the exception
                        // reaches whoever settled the promise.
                        _acceptCallbacks.ForEach(callback => callback(acceptValue));
                    }
                },
                rejectValue =>
                {
                    if (_rejectCallbacks != null)
                    {
                        _rejectCallbacks.ForEach(callback => callback(rejectValue));
                    }
                });
        }

        private void AddRejectCallback(Action<RejectT> callback)
        {
            if (_rejectCallbacks == null)
            {
                _rejectCallbacks = new List<Action<RejectT>>();
            }
            _rejectCallbacks.Add(callback);
        }

        private void AddAcceptCallback(Action<AcceptT> callback)
        {
            if (_acceptCallbacks == null)
            {
                _acceptCallbacks = new List<Action<AcceptT>>();
            }
            _acceptCallbacks.Add(callback);
        }

        /// <summary>
        /// Given a list of promises, return a new promise that is resolved with all of the accept values
        /// or rejects with the first reject value. This API is useful when we need to wait for two or more
        /// async calls to join.
        /// </summary>
        public static Promise<List<AcceptT>, RejectT> All(List<Promise<AcceptT, RejectT>> promises)
        {
            bool resolved = false;
            // Each slot is filled with a default value first, so that results can be stored by
            // index in the original order whatever order the promises settle in. For example, with
            // three promises settling as 2, 0, 1, the list still holds the values in input order
            // 0, 1, 2.
            List<AcceptT> acceptList = Enumerable.Repeat(default(AcceptT), promises.Count).ToList();
            // Counting toward promises.Count works because each source promise settles at most
            // once, so no index is counted twice.
            int acceptCount = 0;
            Promise<List<AcceptT>, RejectT> newPromise = new Promise<List<AcceptT>, RejectT>();
            // An empty input list has nothing to wait for, so it accepts at once.
            if (promises.Count == 0)
                newPromise.Accept(acceptList);
            for (int i = 0; i < promises.Count; i++)
            {
                // The loop variable is copied so that each closure keeps its own index and does
                // not share i.
                int index = i;
                promises[index].Then(acceptVal =>
                {
                    // The shared resolved flag stops later results from changing a list that has
                    // already been handed out after a rejection or completion.
                    if (!resolved)
                    {
                        acceptList[index] = acceptVal;
                        ++acceptCount;
                        // This list object is handed out directly, so callers get the same
                        // instance the closures wrote into.
                        if (acceptCount >= promises.Count)
                        {
                            resolved = true;
                            newPromise.Accept(acceptList);
                        }
                    }
                }, rejectVal =>
                {
                    if (!resolved)
                    {
                        resolved = true;
                        newPromise.Reject(rejectVal);
                    }
                });
            }
            return newPromise;
        }
    }

    /// <summary>
    /// A result data structure, where a result is either Ok or Err, and holds the corresponding value.
    /// This structure is used in advacned Promise usages.
    /// </summary>
    /// <typeparam name="OkT">Ok Value</typeparam>
    /// <typeparam name="ErrT">Err Value</typeparam>
    public class Result<OkT, ErrT> where ErrT : Error
    {
        // If the result is OK.
        bool isOk_;
        /// <summary>
        /// The constructor is private, so only the OkVal and ErrVal subclasses can exist, and isOk_
        /// always matches the subclass.
        /// </summary>
        private Result(bool isOk)
        {
            isOk_ = isOk;
        }

        /// <summary>
        /// This cast holds only when isOk_ is true. Every caller checks that flag first.
        /// </summary>
        private OkT UnsafeGetOk()
        {
            return ((OkVal)this).val;
        }

        /// <summary>
        /// This cast holds only when isOk_ is false. Every caller checks that flag first.
        /// </summary>
        private ErrT UnsafeGetErr()
        {
            return ((ErrVal)this).val;
        }

        public static Result<OkT, ErrT> Ok(OkT val)
        {
            return new OkVal(val);
        }

        public static Result<OkT, ErrT> Err(ErrT val)
        {
            return new ErrVal(val);
        }

        /// <summary>
        /// Is the result Ok
        /// </summary>
        public bool IsOk()
        {
            return isOk_;
        }

        /// <summary>
        /// Is the result Err
        /// </summary>
        public bool IsErr()
        {
            return !isOk_;
        }


        /// <summary>
        /// Match result with an Ok method for handling Ok value and a Reject method for handling Err value to return a result
        /// </summary>
        /// <typeparam name="RetT">Match result</typeparam>
        /// <param name="okFunc">Function for handling Ok value</param>
        /// <param name="errFunc">Function for handling Err value</param>
        public RetT Match<RetT>(Func<OkT, RetT> okFunc, Func<ErrT, RetT> errFunc)
        {
            if (isOk_)
            {
                return okFunc(UnsafeGetOk());
            }
            else
            {
                return errFunc(UnsafeGetErr());
            }
        }

        public void Match(Action<OkT> okFunc, Action<ErrT> errFunc)
        {
            if (isOk_)
            {
                okFunc(UnsafeGetOk());
            }
            else
            {
                errFunc(UnsafeGetErr());
            }
        }

        public void IfOk(Action<OkT> func)
        {
            if (isOk_)
            {
                func(UnsafeGetOk());
            }
        }

        /// <summary>
        /// Use Func if Result is Ok.  Return the defaultVal if Result is Err.
        /// </summary>
        public RetT IfOk<RetT>(Func<OkT, RetT> func, RetT defaultVal)
        {
            if (isOk_)
            {
                return func(UnsafeGetOk());
            }
            else
                return defaultVal;
        }

        public void IfErr(Action<ErrT> func)
        {
            if (!isOk_)
            {
                func(UnsafeGetErr());
            }
        }

        /// <summary>
        /// Use Func if Result is Err.  Return the defaultVal if Result is Ok.
        /// </summary>
        public RetT IfErr<RetT>(Func<ErrT, RetT> func, RetT defaultVal)
        {
            if (!isOk_)
            {
                return func(UnsafeGetErr());
            }
            else
                return defaultVal;
        }

        /// <summary>
        /// Create a promise from a result.
        /// </summary>
        public Promise<OkT, ErrT> MakePromise()
        {
            // The promise is created already settled with this Result. If the Result is an error,
            // the promise is rejected.
            return new Promise<OkT, ErrT>(this);
        }

        private class OkVal : Result<OkT, ErrT>
        {
            public readonly OkT val;
            public OkVal(OkT val) : base(true)
            {
                this.val = val;
            }
        }

        private class ErrVal : Result<OkT, ErrT>
        {
            public readonly ErrT val;
            public ErrVal(ErrT val) : base(false)
            {
                this.val = val;
            }
        }
    }
}
