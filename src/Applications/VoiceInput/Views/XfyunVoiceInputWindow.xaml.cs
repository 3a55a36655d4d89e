/*
 * Runs a dictation dialog that captures 16 kHz mono PCM from a microphone source and streams it
 * through one or more recognition segments, each with its own client, channel and cancellation
 * source. Audio frames arrive on a capture thread and go through _segmentAudioRouter into the
 * current segment's channel, while client callbacks and completion monitoring are marshalled back
 * to the UI thread. When a segment ends, FinalizeRecognitionSegmentAsync commits its text to
 * _continuousTranscript and either opens the next segment, reusing the running capture, or ends
 * the session. Confirm, stop, the timer and the global Enter/Esc keys all funnel into
 * RequestStopCapture, CompleteRecognitionSession and ConfirmAndClose, which guard against repeated
 * calls with the session flags.
 */
using ValroTra.Applications.VoiceInput.Services;
using ValroTra.Audio;
using ValroTra.UI.Controls;
using ValroTra.Utilities.Hooks;
using ValroTra.Utilities.Win32;

using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValroTra.Applications.VoiceInput.Views
{
	// 讯飞语音输入窗口
	public partial class XfyunVoiceInputWindow : Window
	{
		// 讯飞听写服务默认最长 60 秒。
		internal const int MaximumDurationSeconds = 60;
		/// <summary>
		/// How long the last segment may take to return its final text once capture stops; after
		/// this, RequestStopCapture's CancelAfter fires and the text gathered so far is kept.
		/// </summary>
		internal static readonly TimeSpan FinalResultTimeout = TimeSpan.FromSeconds(10);

		private const int WmMouseActivate = 0x0021;
		private const int WmSystemCommand = 0x0112;
		private const int MouseActivateNoActivate = 3;
		private const int SystemCommandMask = 0xFFF0;
		private const int SystemCommandMaximize = 0xF030;
		private const uint VirtualKeyReturn = 13;
		private const uint VirtualKeyEscape = 27;

		/// <summary>
		/// Validated once in the constructor and shared by every segment client and by
		/// CreateValidatedAudioSource.
		/// </summary>
		private readonly XfyunVoiceInputOptions _options;
		private readonly XfyunContinuousTranscript _continuousTranscript = new();
		/// <summary>
		/// Routes capture-thread frames to whichever segment channel writer is currently attached,
		/// so a new segment can take over without restarting the microphone.
		/// </summary>
		private readonly XfyunSegmentAudioRouter _segmentAudioRouter = new();
		private readonly DispatcherTimer _sessionTimer;
		private readonly Stopwatch _sessionElapsed = new();
		/// <summary>
		/// These five fields describe the one live segment; they are set together in
		/// StartRecognitionSegmentAsync and cleared together by ClearRecognitionSegmentReferences.
		/// </summary>
		private CancellationTokenSource? _segmentCancellation;
		private Channel<byte[]>? _segmentAudioChannel;
		private IAudioFrameSource? _audioSource;
		private XfyunStreamingAsrClient? _segmentClient;
		private Task<string>? _segmentRecognitionTask;
		private GlobalKeyboardHook? _keyboardHook;
		/// <summary>
		/// Set when Enter or Confirm arrives mid-session, or when a non-continuing segment ends
		/// with text; CompleteRecognitionSession then closes the dialog with that text.
		/// </summary>
		private bool _confirmWhenFinalized;
		private bool _sessionActive;
		/// <summary>
		/// Once true, no new segment is opened and a cancellation that follows is not reported as
		/// an error.
		/// </summary>
		private bool _sessionStopRequested;
		/// <summary>
		/// True only between RequestStopCapture arming the timeout and the segment finishing; it
		/// lets MonitorRecognitionAsync tell a timeout apart from a plain cancellation.
		/// </summary>
		private bool _awaitingFinalResult;
		/// <summary>
		/// Set in Window_Closed; async continuations check it before touching controls.
		/// </summary>
		private bool _isClosed;
		private HwndSource? _windowSource;

		// 用户确认或取消后的最终结果。
		public XfyunVoiceInputResult Result { get; private set; } = new(false, string.Empty, null);

		// 初始化讯飞语音输入窗口。
		// options 是讯飞语音输入窗口所需的配置或运行时数据
		public XfyunVoiceInputWindow(XfyunVoiceInputOptions options)
		{
			// Options are validated before InitializeComponent, so a bad configuration throws
			// before any window or control exists.
			ArgumentNullException.ThrowIfNull(options);
			options.Validate();
			_options = options;
			InitializeComponent();
			if (options.Owner is not null) Owner = options.Owner;
			DurationProgressBar.Maximum = MaximumDurationSeconds;
			UpdateElapsedDisplay(TimeSpan.Zero);
			// This DispatcherTimer overload starts the timer straight away, so it is stopped at
			// once and only started when audio capture begins.
			_sessionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, SessionTimer_Tick, Dispatcher);
			_sessionTimer.Stop();
		}

		// 窗口加载完成后安装快捷键并立即开始识别。
		// sender 是触发窗口加载事件的窗口对象，通常用于识别事件来源。
		// e 是窗口加载事件数据，包含本次加载回调相关的附加参数。
		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// If the hook cannot be installed the error is shown and no session starts
				// automatically.
				InstallKeyboardHook();
			}
			catch (Exception hookException)
			{
				ShowError(new InvalidOperationException("全局快捷键安装失败。", hookException));
				return;
			}
			await StartRecognitionSessionAsync();
		}

		// 用户点击开始按钮时重新开启一次识别会话。
		// sender 是触发开始听写按钮点击事件的开始按钮对象，通常用于识别事件来源。
		// e 是开始按钮点击事件数据，包含本次按钮点击回调相关的附加参数。
		private async void StartButton_Click(object sender, RoutedEventArgs e)
		{
			await StartRecognitionSessionAsync();
		}

		// 用户点击停止按钮时结束当前音频采集。
		// sender 是触发停止按钮点击事件的停止按钮对象，通常用于识别事件来源。
		// e 是停止按钮点击事件数据，包含本次按钮点击回调相关的附加参数。
		private void StopButton_Click(object sender, RoutedEventArgs e)
		{
			RequestStopCapture();
		}

		// 用户点击确定按钮时关闭窗口并返回识别文字。
		// sender 是触发确定按钮点击事件的确定按钮对象，通常用于识别事件来源。
		// e 是确定按钮点击事件数据，包含本次按钮点击回调相关的附加参数。
		private void ConfirmButton_Click(object sender, RoutedEventArgs e)
		{
			RequestConfirm();
		}


		// 窗口句柄创建后阻断鼠标激活和最大化。
		// sender 是触发窗口已初始化事件的窗口对象，通常用于识别事件来源。
		// e 是窗口已初始化事件数据，包含本次初始化回调相关的附加参数。
		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// The handle exists only from SourceInitialized on, so the no-maximize and no-activate
			// styles and the message hook are applied here.
			var windowHandle = new WindowInteropHelper(this).Handle;
			WindowHelper.SetNoMaximize(windowHandle);
			WindowHelper.SetNoActivate(windowHandle, true);
			_windowSource = HwndSource.FromHwnd(windowHandle);
			_windowSource?.AddHook(WindowMessageHook);
		}

		// 取消所有键盘焦点，避免 Tab 或按钮焦点触发 WPF 默认按钮。
		// sender 是触发窗口键盘焦点变化事件的窗口对象，通常用于识别事件来源。
		// e 是窗口键盘焦点变化事件数据，包含本次焦点变化回调相关的附加参数。
		private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Marking every focus change handled keeps focus off all elements, so Enter and Esc
			// reach only the global hook.
			e.Handled = true;
		}

		// 安装只拦截 Enter 和 Esc 的全局预览键盘钩子。
		private void InstallKeyboardHook()
		{
			if (_keyboardHook is not null) return;
			var hook = new GlobalKeyboardHook();
			hook.KeyboardEvent += KeyboardHook_KeyboardEvent;
			try
			{
				hook.Install();
				// The field is assigned only after Install succeeds; on failure the handler is
				// detached and the hook disposed before the exception is rethrown.
				_keyboardHook = hook;
			}
			catch
			{
				hook.KeyboardEvent -= KeyboardHook_KeyboardEvent;
				hook.Dispose();
				throw;
			}
		}

		// 释放全局键盘钩子。
		private void DisposeKeyboardHook()
		{
			// The field is cleared first, so a second call finds null and returns.
			var hook = _keyboardHook;
			_keyboardHook = null;
			if (hook is null) return;
			hook.KeyboardEvent -= KeyboardHook_KeyboardEvent;
			hook.Dispose();
		}

		// 全局钩子只捕获 Enter 和 Esc，不向本窗口或目标窗口传递键盘内容。
		private void KeyboardHook_KeyboardEvent(object? sender, KeyboardHookEventArgs e)
		{
			if (e.VirtualKeyCode != VirtualKeyReturn && e.VirtualKeyCode != VirtualKeyEscape) return;
			// Both key-down and key-up of Enter and Esc are swallowed so neither reaches another
			// window, but only key-down triggers an action.
			e.Handled = true;
			if (e.Message != KeyboardMessage.KeyDown && e.Message != KeyboardMessage.SystemKeyDown) return;
			var virtualKey = e.VirtualKeyCode;
			// The key code is copied and the action is queued on the UI thread at Input priority,
			// because the hook callback must not touch controls directly.
			_ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => HandleGlobalShortcut(virtualKey)));
		}

		// 统一处理全局 Enter/Esc 语义。
		// virtualKey 是按下的键盘按键的虚拟键码
		private void HandleGlobalShortcut(uint virtualKey)
		{
			// A shortcut queued just before closing can still run afterwards, so it is dropped
			// here.
			if (_isClosed) return;
			if (virtualKey == VirtualKeyEscape)
			{
				CancelAndClose();
				return;
			}
			RequestConfirm();
		}

		// 全局 Esc 等同按钮取消：停止采集并关闭对话框。
		private void CancelAndClose()
		{
			// The result is built before cancelling so it carries the text as it stands, with no
			// error message.
			Result = BuildResult(false, null);
			CancelActiveSession();
			SetDialogResultAndClose(false);
		}

		// 窗口关闭前停止采集、取消异步识别并释放全部资源。
		// sender 是触发窗口关闭事件的窗口对象，通常用于识别事件来源。
		// e 是窗口关闭事件数据，包含本次关闭回调相关的附加参数。
		private void Window_Closed(object? sender, EventArgs e)
		{
			_isClosed = true;
			_sessionTimer.Stop();
			_windowSource?.RemoveHook(WindowMessageHook);
			_windowSource = null;
			DisposeKeyboardHook();
			// Closing cancels any live segment without reporting errors, because _isClosed now
			// stops every later UI update.
			CancelActiveSession();
		}

		// 建立讯飞识别 WebSocket，连接完成后开始麦克风采集。
		private async Task StartRecognitionSessionAsync()
		{
			// _sessionActive is set before the first await, so a second Start click or the Loaded
			// call cannot open a parallel session.
			if (_sessionActive || _isClosed) return;
			HideError();
			SetTranscriptText(string.Empty);
			TranscriptTextBox.IsReadOnly = true;
			StartButton.IsEnabled = false;
			StopButton.IsEnabled = false;
			ConfirmButton.IsEnabled = false;
			LevelProgressBar.Value = 0;
			DurationProgressBar.Value = 0;
			_confirmWhenFinalized = false;
			_continuousTranscript.Reset();
			_sessionActive = true;
			_sessionStopRequested = false;
			// The router is told up front whether segments continue after an endpoint, before any
			// channel is attached.
			_segmentAudioRouter.StartSession(_options.ContinuesAfterEndpoint);
			Result = new XfyunVoiceInputResult(false, string.Empty, null);
			SetStatus("正在连接讯飞语音服务...");
			IAudioFrameSource? audioSource = null;
			try
			{
				audioSource = CreateValidatedAudioSource(_options);
				_audioSource = audioSource;
				audioSource.FrameReady += AudioSource_FrameReady;
				audioSource.ErrorOccurred += AudioSource_ErrorOccurred;
				await StartRecognitionSegmentAsync(startAudioCapture: true);
			}
			catch (Exception ex)
			{
				// A cancellation caused by a stop request, such as Stop pressed while still
				// connecting, ends the session quietly; any other failure is shown as an error.
				CompleteRecognitionSession(_sessionStopRequested && ex is OperationCanceledException ? null : ex);
			}
		}

		// 打开一段讯飞听写会话；新分段先连接，旧分段最终结果返回后再生成下一段 SID。
		// startAudioCapture 表示是否需要启动麦克风采集
		private async Task StartRecognitionSegmentAsync(bool startAudioCapture)
		{
			// Every exit path of a session sets _sessionStopRequested or clears _sessionActive, so
			// a continuation arriving late does nothing.
			if (!_sessionActive || _isClosed || _sessionStopRequested) return;
			var segmentCancellation = new CancellationTokenSource();
			// One capture thread writes and one client reads, and synchronous continuations are
			// off so the capture callback never runs reader code inline.
			var segmentAudioChannel = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
			{
				SingleReader = true,
				SingleWriter = true,
				AllowSynchronousContinuations = false,
			});
			var segmentClient = new XfyunStreamingAsrClient(_options);
			segmentClient.TranscriptChanged += Client_TranscriptChanged;
			segmentClient.EndpointDetected += Client_EndpointDetected;
			// The channel is attached and the fields are set before connecting, so
			// RequestStopCapture or CancelActiveSession can cancel a connection still in progress.
			_segmentAudioRouter.Attach(segmentAudioChannel.Writer);
			_segmentCancellation = segmentCancellation;
			_segmentAudioChannel = segmentAudioChannel;
			_segmentClient = segmentClient;
			try
			{
				await segmentClient.ConnectAsync(segmentCancellation.Token);
				// Catches a cancellation that happened after ConnectAsync returned but before
				// recognition started.
				segmentCancellation.Token.ThrowIfCancellationRequested();
				var recognitionTask = segmentClient.RecognizeAsync(segmentAudioChannel.Reader, segmentCancellation.Token);
				_segmentRecognitionTask = recognitionTask;
				// The monitor is not awaited; it finishes the segment later on the UI thread
				// through FinalizeRecognitionSegmentAsync.
				_ = MonitorRecognitionAsync(recognitionTask, segmentCancellation.Token);
				// Only the first segment starts the microphone and the clock; later segments reuse
				// the running source and the elapsed time keeps counting toward 60 seconds.
				if (startAudioCapture)
				{
					if (_audioSource is null) throw new InvalidOperationException("麦克风音频源尚未创建。");
					_audioSource.Start();
					_sessionElapsed.Restart();
					_sessionTimer.Start();
				}
				StopButton.IsEnabled = true;
				SetStatus("正在听写");
			}
			catch
			{
				segmentClient.TranscriptChanged -= Client_TranscriptChanged;
				segmentClient.EndpointDetected -= Client_EndpointDetected;
				_segmentAudioRouter.CompleteSegment(segmentAudioChannel.Writer);
				// The fields are cleared only if they still point at this segment, because
				// CancelActiveSession may already have cleared them.
				if (ReferenceEquals(_segmentClient, segmentClient)) ClearRecognitionSegmentReferences();
				segmentCancellation.Cancel();
				segmentCancellation.Dispose();
				await segmentClient.DisposeAsync();
				throw;
			}
		}

		// 分段识别结束后合并结果；有静音断句时由讯飞停止分段，否则由用户或 60 秒超时结束。
		// recognitionTask 是当前识别会话或识别任务对象
		// segmentToken 是当前听写分段的取消令牌
		private async Task MonitorRecognitionAsync(Task<string> recognitionTask, CancellationToken segmentToken)
		{
			string? finalText = null;
			Exception? error = null;
			try
			{
				// ConfigureAwait(false) keeps the wait off the UI thread; the result is marshalled
				// back below.
				finalText = await recognitionTask.ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (segmentToken.IsCancellationRequested)
			{
				// Cancellation after a stop request on the current segment means the 10-second
				// final-result wait ran out and becomes a TimeoutException; other segment
				// cancellations leave error null.
				if (_awaitingFinalResult && ReferenceEquals(_segmentRecognitionTask, recognitionTask)) error = new TimeoutException("等待最终识别结果超时（10 秒），已保留当前识别文字。");
			}
			catch (Exception ex)
			{
				error = ex;
			}
			if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
			// Unwrap waits for the whole async finalization, not just the point where it was
			// queued.
			await Dispatcher.InvokeAsync(() => FinalizeRecognitionSegmentAsync(recognitionTask, finalText, error), DispatcherPriority.Normal).Task.Unwrap();
		}

		// 在 UI 线程串行完成一次讯飞分段，旧 SID 结束前不会启动下一段。
		// recognitionTask 是当前识别会话或识别任务对象
		// finalText 是讯飞服务返回的最终识别文本
		// error 是识别过程中发生的异常对象
		private async Task FinalizeRecognitionSegmentAsync(Task<string> recognitionTask, string? finalText, Exception? error)
		{
			// A segment that was already replaced or cleared, for example by CancelActiveSession,
			// is ignored here.
			if (!ReferenceEquals(_segmentRecognitionTask, recognitionTask)) return;
			var finishedClient = _segmentClient;
			var finishedCancellation = _segmentCancellation;
			var finishedAudioChannel = _segmentAudioChannel;
			if (finishedClient is not null) finishedClient.TranscriptChanged -= Client_TranscriptChanged;
			if (finishedClient is not null) finishedClient.EndpointDetected -= Client_EndpointDetected;
			// The old segment is detached and disposed completely before any next segment is
			// created, so two clients are never live at once.
			_segmentAudioRouter.CompleteSegment(finishedAudioChannel?.Writer);
			ClearRecognitionSegmentReferences();
			finishedCancellation?.Dispose();
			if (finishedClient is not null) await finishedClient.DisposeAsync();

			if (!_sessionActive || _isClosed) return;
			if (error is not null)
			{
				CompleteRecognitionSession(error);
				return;
			}

			// Commit folds this segment's final text into the running transcript and returns the
			// full text shown.
			SetTranscriptText(_continuousTranscript.Commit(finalText ?? string.Empty), true);
			UpdateTextButtons();
			var elapsedBeforeNextSegment = _sessionElapsed.Elapsed;
			// Elapsed time is checked again here because the segment may have ended just after the
			// 60-second mark without a timer tick stopping it.
			if (_sessionStopRequested || elapsedBeforeNextSegment.TotalSeconds >= MaximumDurationSeconds)
			{
				CompleteRecognitionSession(null);
				return;
			}
			if (!_options.ContinuesAfterEndpoint)
			{
				// In single-segment mode an endpoint ends dictation, and non-blank text is
				// confirmed automatically by CompleteRecognitionSession.
				_confirmWhenFinalized = !string.IsNullOrWhiteSpace(TranscriptTextBox.Text);
				CompleteRecognitionSession(null);
				return;
			}

			SetStatus("正在继续听写...");
			try
			{
				await StartRecognitionSegmentAsync(startAudioCapture: false);
			}
			catch (Exception continuationException)
			{
				// Same rule as in StartRecognitionSessionAsync: a cancellation after a stop
				// request is not an error.
				CompleteRecognitionSession(_sessionStopRequested && continuationException is OperationCanceledException ? null : continuationException);
			}
		}

		// 结束一轮识别会话并按当前结果锁定文本框。
		// error 是异常对象，包含失败详情
		private void CompleteRecognitionSession(Exception? error)
		{
			// Only the first call does anything; it also sets _sessionStopRequested so no further
			// segment can start.
			if (!_sessionActive) return;
			_sessionActive = false;
			_sessionStopRequested = true;
			StopCaptureCore();
			StartButton.IsEnabled = true;
			StopButton.IsEnabled = false;
			LevelProgressBar.Value = 0;
			if (_isClosed) return;
			if (error is not null)
			{
				ShowError(error);
				return;
			}
			if (TranscriptTextBox.Text.Length == 0)
			{
				SetStatus("没有识别到文字");
			}
			else
			{
				SetStatus("听写完成");
			}
			UpdateTextButtons();
			// Auto-confirm runs only when there is text; otherwise the flag is cleared and the
			// dialog stays open.
			if (_confirmWhenFinalized && TranscriptTextBox.Text.Length > 0)
			{
				ConfirmAndClose();
				return;
			}
			_confirmWhenFinalized = false;
		}

		// 停止采集后最多等待 10 秒最终识别结果。
		private void RequestStopCapture()
		{
			if (!_sessionActive || _sessionStopRequested) return;
			_sessionStopRequested = true;
			SetStatus("正在生成最终结果...");
			StopButton.IsEnabled = false;
			StopCaptureCore();
			// With no recognition task yet the segment is still connecting, so it is cancelled at
			// once instead of waiting for a final result.
			if (_segmentRecognitionTask is null)
			{
				_segmentCancellation?.Cancel();
				return;
			}
			_awaitingFinalResult = true;
			// Capture has stopped, so the segment may deliver its final text; if it has not
			// finished within FinalResultTimeout the token cancels it.
			_segmentCancellation?.CancelAfter(FinalResultTimeout);
		}

		// 停止麦克风回调并释放音频源，保留已追加的文本。
		private void StopCaptureCore()
		{
			_sessionElapsed.Stop();
			_sessionTimer.Stop();
			var audioSource = _audioSource;
			if (audioSource is not null)
			{
				// Handlers are removed before Stop so that no frame or error callback reaches the
				// window once capture is released.
				audioSource.FrameReady -= AudioSource_FrameReady;
				audioSource.ErrorOccurred -= AudioSource_ErrorOccurred;
				audioSource.Stop();
				audioSource.Dispose();
				_audioSource = null;
			}
			// Ending the router session closes the channel writer, so the client sees the end of
			// audio and can return its final result.
			_segmentAudioRouter.StopSession(null);
		}

		// 取消识别任务和音频通道；后台连接关闭不改变已经保存的文本。
		private void CancelActiveSession()
		{
			// Flags are set before stopping so that callbacks queued meanwhile see an ended
			// session and do nothing.
			_sessionActive = false;
			_sessionStopRequested = true;
			_awaitingFinalResult = false;
			StopCaptureCore();
			var segmentCancellation = _segmentCancellation;
			segmentCancellation?.Cancel();
			var segmentClient = _segmentClient;
			if (segmentClient is not null) segmentClient.TranscriptChanged -= Client_TranscriptChanged;
			if (segmentClient is not null) segmentClient.EndpointDetected -= Client_EndpointDetected;
			ClearRecognitionSegmentReferences();
			segmentCancellation?.Dispose();
			// Disposal runs in the background without being awaited, so closing the window does
			// not wait for the connection to shut down.
			if (segmentClient is not null) _ = segmentClient.DisposeAsync().AsTask();
		}

		// 从外部注入的工厂取得音频源，并阻止讯飞服务接收非 PCM16/16K/单声道数据。
		// 讯飞听写要求的固定音频格式：16-bit、16000 Hz、单声道线性 PCM。
		// options 是讯飞语音输入窗口的配置或运行时数据
		internal static IAudioFrameSource CreateValidatedAudioSource(XfyunVoiceInputOptions options)
		{
			ArgumentNullException.ThrowIfNull(options);
			// If no factory is set the default microphone source is used; if a factory is set but
			// returns null an exception is thrown.
			var audioSource = options.AudioSourceFactory?.Invoke()
				?? (options.AudioSourceFactory is null
					? new MicrophoneAudioSource(new AudioCaptureOptions
					{
						SampleRate = 16000,
						BitsPerSample = 16,
						Channels = 1,
						BufferMilliseconds = 40,
					})
					: throw new InvalidOperationException("音频源工厂返回了 null。"));
			try
			{
				ValidateAudioFormat(audioSource.OutputFormat);
				return audioSource;
			}
			catch
			{
				// A source with the wrong format is disposed here, since the caller never receives
				// it.
				audioSource.Dispose();
				throw;
			}
		}

		// 讯飞听写要求输入固定为 16 位、16 kHz、单声道、线性 PCM。
		// format 是讯飞音频流格式描述对象
		private static void ValidateAudioFormat(WaveFormat format)
		{
			ArgumentNullException.ThrowIfNull(format);
			if (format.SampleRate != 16000 || format.BitsPerSample != 16 || format.Channels != 1 || format.Encoding != WaveFormatEncoding.Pcm)
				throw new InvalidOperationException("讯飞实时听写要求音频源输出 16000 Hz、16 bit、单声道 PCM。");
		}

		// 音频回调线程只更新电平和非阻塞队列，不在回调线程处理 UI 或网络异常。
		private void AudioSource_FrameReady(object? sender, byte[] buffer)
		{
			// TryWrite does not block, so the capture thread is never held up by the network.
			_segmentAudioRouter.TryWrite(buffer);
			var level = CalculatePeak(buffer);
			// The level update is queued at Background priority and skipped once the dispatcher is
			// shutting down.
			if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished) _ = Dispatcher.InvokeAsync(() => LevelProgressBar.Value = level, DispatcherPriority.Background);
		}

		// 音频源线程异常会关闭音频队列，此处只在 UI 线程请求停止采集。
		private void AudioSource_ErrorOccurred(object? sender, Exception error)
		{
			// The router is stopped with the error on the audio thread first; the UI-side stop
			// request then follows.
			_segmentAudioRouter.StopSession(error);
			if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished) _ = Dispatcher.InvokeAsync(RequestStopCapture, DispatcherPriority.Normal);
		}

		// WebSocket 回包线程只排队 UI 更新；关闭窗口时不访问已释放控件。
		private void Client_TranscriptChanged(object? sender, string text)
		{
			if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
			_ = Dispatcher.InvokeAsync(() =>
			{
				// Text from a client that is no longer the current segment is dropped, so a
				// finished segment cannot overwrite the committed transcript.
				if (!ReferenceEquals(sender, _segmentClient)) return;
				SetTranscriptText(_continuousTranscript.UpdateCurrent(text), true);
				UpdateTextButtons();
			}, DispatcherPriority.Background);
		}

		// 讯飞VAD分段事件才激活断句模式；停止、计时和分段 SID 优先于该标志。
		private void Client_EndpointDetected(object? sender, EventArgs? e)
		{
			if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
			_ = Dispatcher.InvokeAsync(() =>
			{
				if (!ReferenceEquals(sender, _segmentClient)) return;
				SetStatus(_sessionStopRequested || !_options.ContinuesAfterEndpoint ? "正在生成最终结果..." : "正在继续听写...");
				// Completing the writer ends this segment's audio; the client then returns its
				// final text and FinalizeRecognitionSegmentAsync decides whether to open the next
				// segment.
				_segmentAudioRouter.CompleteSegment(_segmentAudioChannel?.Writer);
			}, DispatcherPriority.Normal);
		}

		// 60 秒定时到达时请求一次 last 帧并停止采集。
		// sender 是触发分段听写计时事件的分段听写计时对象，通常用于识别事件来源。
		// e 是分段听写计时事件数据，包含本次计时回调相关的附加参数。
		private void SessionTimer_Tick(object? sender, EventArgs e)
		{
			var elapsed = _sessionElapsed.Elapsed;
			// The value is capped at 60 because the last tick can arrive slightly past the limit.
			DurationProgressBar.Value = Math.Min(MaximumDurationSeconds, elapsed.TotalSeconds);
			UpdateElapsedDisplay(elapsed);
			if (elapsed.TotalSeconds >= MaximumDurationSeconds) RequestStopCapture();
		}

		// 显示开始听写后真实经过的 mm:ss/1:00。
		// elapsed 表示窗口打开并开始听写后真实经过的时间
		private void UpdateElapsedDisplay(TimeSpan elapsed)
		{
			// For example, 75.4 seconds gives TotalMinutes 1.256, shown as 01, and Seconds 15, so
			// the text reads 01:15/1:00.
			ElapsedTextBlock.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}/1:00";
		}

		// 用户编辑结果时同步确定按钮可用状态。
		// sender 是触发文本被修改事件的识别结果文本框对象，通常用于识别事件来源。
		// e 是文本被修改事件数据，包含本次文本变化回调相关的附加参数。
		private void TranscriptTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			UpdateTextButtons();
		}

		// 更新识别文本，需要时把光标放到最新结果末尾。
		private void SetTranscriptText(string text, bool moveCaretToEnd = false)
		{
			TranscriptTextBox.Text = text;
			if (!moveCaretToEnd) return;
			// Leaving the caret and scroll at the end keeps the latest words visible while text is
			// being streamed in.
			TranscriptTextBox.CaretIndex = text.Length;
			TranscriptTextBox.ScrollToEnd();
		}

		// Enter 在听写中先取得 last 之后的最终文本，等待最终文本再统一确认。
		private void RequestConfirm()
		{
			if (_isClosed) return;
			if (_sessionActive)
			{
				// The dialog is not closed here; CompleteRecognitionSession calls ConfirmAndClose
				// once the final text has arrived.
				_confirmWhenFinalized = true;
				RequestStopCapture();
				return;
			}
			ConfirmAndClose();
		}

		// 显式确认才把识别文本作为成功结果返回。
		private void ConfirmAndClose()
		{
			// With empty text Enter and Confirm do nothing, so a confirmed result always carries
			// text.
			if (_isClosed || TranscriptTextBox.Text.Length == 0) return;
			_confirmWhenFinalized = false;
			Result = BuildResult(true, null);
			SetDialogResultAndClose(true);
		}

		// 窗口不是以对话框方式显示时退化为直接关闭窗口。
		// dialogResult 表示是否需要将设置结果设为确定
		private void SetDialogResultAndClose(bool dialogResult)
		{
			// Setting DialogResult closes a dialog shown with ShowDialog and throws
			// InvalidOperationException otherwise, in which case the window is closed directly.
			try { DialogResult = dialogResult; }
			catch (InvalidOperationException) { Close(); }
		}

		// 显示错误文本并保留已识别文本。
		// error 是异常对象，包含失败详情
		private void ShowError(Exception error)
		{
			// A cancellation is shown as a cancel message instead of the exception text; the
			// result stays unconfirmed but carries the message.
			var message = error is OperationCanceledException ? "听写已取消。" : error.Message;
			Result = BuildResult(false, message);
			SetStatus("听写失败");
			ErrorTextBlock.Text = message;
			ErrorTextBlock.ToolTip = message;
			ErrorTextBlock.Visibility = Visibility.Visible;
			StartButton.IsEnabled = true;
			StopButton.IsEnabled = false;
			UpdateTextButtons();
		}

		// 开始新一轮识别前隐藏上一轮错误，避免用户误认为当前请求失败。
		private void HideError()
		{
			ErrorTextBlock.Text = string.Empty;
			ErrorTextBlock.ToolTip = null;
			ErrorTextBlock.Visibility = Visibility.Collapsed;
		}

		// 按确定、取消或失败状态一次性构造稳定返回值。
		// isConfirmed 表示用户是否已确认识别结果
		private XfyunVoiceInputResult BuildResult(bool isConfirmed, string? errorMessage)
		{
			return new XfyunVoiceInputResult(isConfirmed, TranscriptTextBox.Text, errorMessage);
		}

		// 文本是确认的前置条件。
		private void UpdateTextButtons()
		{
			// The guard covers calls made before the ConfirmButton field has been assigned.
			if (ConfirmButton is null) return;
			ConfirmButton.IsEnabled = TranscriptTextBox.Text.Length > 0;
		}

		// 更新状态文本。
		// status 是当前听写状态的 UI 显示文本
		private void SetStatus(string status)
		{
			StatusTextBlock.Text = status;
		}

		// 鼠标激活询问返回 NOACTIVATE，WM_SYSCOMMAND 的 SC_MAXIMIZE 仍被窗口禁用。
		// wParam 是窗口消息的第一个参数，具体含义由 message 类型决定
		// lParam 是窗口消息的第二个参数，常用于携带坐标、指针或消息补充数据
		private static nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
		{
			if (message == WmMouseActivate)
			{
				handled = true;
				// Returning this value to the mouse-activate message lets clicks reach the buttons
				// without taking activation away from the current window.
				return MouseActivateNoActivate;
			}
			// The low four bits of a system-command wParam are reserved for system use, so they
			// are masked off before comparing with the maximize command.
			if (message == WmSystemCommand && (wParam.ToInt64() & SystemCommandMask) == SystemCommandMaximize) handled = true;
			return IntPtr.Zero;
		}

		// 保证异步识别任务跨越这个边界后，旧音频队列和 SID 引用都已经不可见。
		private void ClearRecognitionSegmentReferences()
		{
			_segmentRecognitionTask = null;
			_segmentAudioChannel = null;
			_segmentClient = null;
			_segmentCancellation = null;
			// The final-result wait belongs to the segment, so it is reset along with it.
			_awaitingFinalResult = false;
		}

		// 音量条采用峰值的平方根缩放，并收敛到 0–1。
		// pcm 是讯飞需要发送或回调的音频字节数据
		private static double CalculatePeak(byte[] pcm)
		{
			// Samples are 16-bit little-endian; an odd trailing byte is ignored.
			var samples = pcm.Length / 2;
			var peak = 0;
			for (var index = 0; index < samples; index++)
			{
				var sample = unchecked((short)(pcm[index * 2] | (pcm[index * 2 + 1] << 8)));
				// The sample is widened to int first because Math.Abs throws on short.MinValue;
				// bytes 0x00, 0x80 give -32768, whose absolute value is 32768.
				peak = Math.Max(peak, Math.Abs((int)sample));
			}
			var normalized = peak / 32768.0;
			// The square root lifts quiet input: a peak of 8192 gives 0.25, square root 0.5, times
			// 1.6 gives 0.8; a peak of 16384 would give about 1.13 and is capped at 1.
			return Math.Min(1, Math.Sqrt(normalized) * 1.6);
		}
	}
}
