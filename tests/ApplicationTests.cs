/*
 * Checks the Feedback result types, their builder and JSON form, the expiring caches, the ambient
 * settings and storage instances, and the service exception family, asserting exact error ids,
 * texts and counts for fixed inputs.
 */
using Newtonsoft.Json;
using Obmevia.Application;
using Xunit;

namespace Tests
{
    public class ApplicationFeedbackTests
    {
        [Fact]
        public void Feedback_DerivesErrorIdAndComparesByContent()
        {
            var errors = new Dictionary<string, string> { ["name"] = "required" };
            var fieldErrors = new Feedback("bad", errors);
            // Changing the source dictionary after construction leaves Errors at one entry, so
            // Feedback keeps its own copy.
            errors["age"] = "later";
            // Field errors give error id 440 and a bare message gives 400. No arguments means
            // success, and an explicit id, even 0, overrides the derived one.
            Assert.Equal((440, false, 1), (fieldErrors.ErrorId, fieldErrors.Success, fieldErrors.Errors.Count));
            Assert.Equal(400, new Feedback("x").ErrorId);
            Assert.True(new Feedback().Success);
            Assert.Equal(0, new Feedback("x", errors, 0).ErrorId);

            // Equality and hash code compare the errors dictionary by content. A Feedback<int>
            // does not equal a plain Feedback even when both succeed.
            Assert.Equal(fieldErrors, new Feedback("bad", new Dictionary<string, string> { ["name"] = "required" }));
            Assert.Equal(fieldErrors.GetHashCode(), new Feedback("bad", new Dictionary<string, string> { ["name"] = "required" }).GetHashCode());
            Assert.NotEqual(fieldErrors, new Feedback("bad", new Dictionary<string, string> { ["name"] = "other" }));
            Assert.NotEqual(new Feedback(), (Feedback)new Feedback<int>(0));
            // ToString puts the id and its description first, then the message and field errors. A
            // successful result appends the result after a colon.
            Assert.Equal("(440: Parameter invalid, Error=bad, Errors = (name=required))", fieldErrors.ToString());
            Assert.Equal("(0: Success): 5", Feedback.FromResult(5).ToString());
        }

        [Fact]
        public void FeedbackOfT_KeepsFailuresThroughWithResultFromErrorAndTransform()
        {
            // Attaching a result does not clear the failure: id 400 and the message survive
            // alongside the value 3.
            var failed = new Feedback("bad").WithResult(3);
            Assert.Equal((400, "bad", 3), (failed.ErrorId, failed.Error, failed.Result));

            // A predefined error supplies both id 430 and its text. An id without a predefined
            // entry, such as 1001, is described as CustomError.
            var notFound = Feedback.FromError<string>(FeedbackErrors.FeatureNotFound);
            Assert.Equal((430, "Feature not found", null), (notFound.ErrorId, notFound.Error, notFound.Result));
            Assert.Equal("gone", Feedback<int>.FromError(1001, "gone").Error);
            Assert.Equal("CustomError", FeedbackErrors.GetDescription(1001));

            var called = false;
            // On a failed feedback, Transform skips the delegate and carries the id and message
            // into the new type with a default result of 0. On success it maps the result, here
            // abcd to 4.
            var passed = notFound.Transform(x => { called = true; return 1; });
            Assert.False(called);
            Assert.Equal((430, "Feature not found", 0), (passed.ErrorId, passed.Error, passed.Result));
            Assert.Equal(new Feedback<int>(4), Feedback.FromResult("abcd").Transform(x => x.Length));
        }

        [Fact]
        public void FeedbackBuilder_CopiesAndCollectsErrors()
        {
            var builder = new FeedbackBuilder();
            Assert.False(builder.HasError);
            Assert.True(builder.ToFeedback().Success);
            // One field error sets HasError and makes ToFeedback fail with 440.
            builder.AddError("name", "required");
            Assert.True(builder.HasError);
            Assert.Equal(440, builder.ToFeedback().ErrorId);

            // Create copies result, message, id and errors from an existing feedback. Adding to
            // the copy leaves the original builder with its single error, because the Feedback
            // constructor already copied the dictionary.
            var copy = FeedbackBuilder.Create(new Feedback<int>(7, "bad", builder.Errors, 450));
            copy.AddError("age", "too low");
            var rebuilt = copy.ToFeedback();
            Assert.Equal((7, "bad", 450, 2), (rebuilt.Result, rebuilt.Error, rebuilt.ErrorId, rebuilt.Errors.Count));
            Assert.Single(builder.Errors);
        }

        [Fact]
        public void Feedback_RoundTripsThroughJsonConvert()
        {
            var failed = new Feedback<int[]>(new[] { 1, 2 }, "bad", new Dictionary<string, string> { ["a"] = "b" }, 441);
            // Result, id, message and field errors all survive a Newtonsoft round trip. The final
            // assertion shows that JSON holding only a lowercase result property reads back as a
            // successful feedback.
            var text = JsonConvert.SerializeObject(failed);
            var back = JsonConvert.DeserializeObject<Feedback<int[]>>(text);
            Assert.Equal(new[] { 1, 2 }, back.Result);
            Assert.Equal((441, "bad", "b"), (back.ErrorId, back.Error, back.Errors["a"]));

            var plain = JsonConvert.DeserializeObject<Feedback>(JsonConvert.SerializeObject(new Feedback("x")));
            Assert.Equal(new Feedback("x"), plain);
            Assert.Equal(new Feedback<string>("ok"), JsonConvert.DeserializeObject<Feedback<string>>("{\"result\":\"ok\"}"));
        }
    }

    public class ApplicationServicesTests
    {
        [Fact]
        public void ExpireCache_LoadsOnceUntilExpiryResetOrForce()
        {
            var loads = 0;
            // Each load increments the counter, so a returned value tells how many times the
            // loader has run.
            var cache = new ExpireCache<int>(() => ++loads, TimeSpan.FromHours(1));
            // Two reads within the hour share one load. Reset drops the value so the next read
            // loads again, and force reloads even while the value is still fresh.
            Assert.Equal((1, 1), (cache.Get(), cache.Get()));
            cache.Reset();
            Assert.Equal(2, cache.Get());
            Assert.Equal(3, cache.Get(force: true));

            var shortLived = new ExpireCache<int>(() => ++loads, TimeSpan.FromMilliseconds(1));
            var first = shortLived.Get();
            // Sleeping well past the 1 ms lifetime makes the next read reload, so the value grows
            // by exactly one.
            Thread.Sleep(20);
            Assert.Equal(first + 1, shortLived.Get());
        }

        [Fact]
        public async Task AsyncExpireCache_LoadsOnceUntilExpiryResetOrForce()
        {
            var loads = 0;
            var cache = new AsyncExpireCache<int>(async () => { await Task.Yield(); return Interlocked.Increment(ref loads); }, TimeSpan.FromHours(1));
            // All eight overlapping calls see 1, so concurrent callers share one pending load
            // instead of each starting their own.
            var parallel = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => cache.GetAsync()));
            Assert.All(parallel, x => Assert.Equal(1, x));
            cache.Reset();
            Assert.Equal(2, await cache.GetAsync());
            Assert.Equal(3, await cache.GetAsync(force: true));

            var shortLived = new AsyncExpireCache<int>(() => Task.FromResult(Interlocked.Increment(ref loads)), TimeSpan.FromMilliseconds(1));
            var first = await shortLived.GetAsync();
            await Task.Delay(20);
            Assert.Equal(first + 1, await shortLived.GetAsync());
        }

        [Fact]
        public void AppSettingsAndDataStorage_ServeAmbientInstances()
        {
            // SetInstance replaces the process-wide instance, and any later read of
            // AppSettings.Instance sees it. A missing key reads as null rather than throwing.
            AppSettings.SetInstance(new AppSettings(new Dictionary<string, string> { ["mode"] = "test" }));
            Assert.Equal("test", AppSettings.Instance["mode"]);
            Assert.Null(AppSettings.Instance["missing"]);
            Assert.Equal(new[] { "mode" }, AppSettings.Instance.Keys);

            var folder = Path.Combine(Path.GetTempPath(), "data");
            AppDataStorage.SetInstance(new AppDataStorage(folder));
            // GetRootFolder hands back the folder given to the constructor.
            Assert.Equal(folder, AppDataStorage.Instance.GetRootFolder());
        }

        [Fact]
        public void Exceptions_CarryErrorIdAndFriendliness()
        {
            // A ServiceException defaults to error id -100 and is not end-user friendly.
            // Friendly() marks it as friendly and returns the same instance.
            var service = new ServiceException("failed", new IOException());
            Assert.Equal((-100, false), (service.ErrorId, service.EndUserFriendly));
            Assert.IsType<IOException>(service.InnerException);
            Assert.Same(service, service.Friendly());
            Assert.True(service.EndUserFriendly);

            // BusinessException shares id -100 but is friendly from the start.
            // InvalidInputException takes its id from the caller and puts a fixed prefix before
            // the field name. ApiException uses -102, prefixes its message, is not friendly and
            // derives from ServiceException.
            var business = new BusinessException("no stock");
            Assert.Equal((-100, true, "no stock"), (business.ErrorId, business.EndUserFriendly, business.Message));
            var input = new InvalidInputException("name", 7);
            Assert.Equal((7, true, "输入有误：name"), (input.ErrorId, input.EndUserFriendly, input.Message));
            var api = new ApiException("down");
            Assert.Equal((-102, false, "接口调用失败：down"), (api.ErrorId, api.EndUserFriendly, api.Message));
            Assert.IsAssignableFrom<ServiceException>(api);
        }
    }
}
