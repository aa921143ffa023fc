/*
 * Base view model for every landing-page card. It holds a fixed first title, an editable second
 * title with an edit flag, and a licence-update flag. Its rename commands stay disabled unless a
 * subclass overrides them. Activation contexts go through a one-item replay subject, so a
 * subscriber that arrives late still receives the most recent one.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Widgets;

namespace LorbeLix.Main.LandingPage.Cards;

public abstract class LandingPageCardViewModel : ReactiveValidationObject {
	protected LandingPageCardViewModel(string titleFirst, string titleSecond) {
		TitleFirst = titleFirst;
		TitleSecond = titleSecond;
	}

	public abstract DateTime? LastAccessed { get; }

	public string TitleFirst { get; }

	private string _titleSecond;
	public string TitleSecond {
		get => _titleSecond;
		set => this.RaiseAndSetIfChanged(ref _titleSecond, value);
	}

	private bool _isEditingTitleSecond;
	public bool IsEditingTitleSecond {
		get => _isEditingTitleSecond;
		protected set => this.RaiseAndSetIfChanged(ref _isEditingTitleSecond, value);
	}

	private bool _hasLicenseUpdate;
	public bool HasLicenseUpdate {
		get => _hasLicenseUpdate;
		protected set => this.RaiseAndSetIfChanged(ref _hasLicenseUpdate, value);
	}

	public virtual ReactiveCommand<Unit, Unit> Rename { get; } = Commands.DisabledCommand();

	public virtual ReactiveCommand<Unit, Unit> SaveName { get; } = Commands.DisabledCommand();

	public virtual ReactiveCommand<Unit, Unit> CancelRename { get; } = Commands.DisabledCommand();

	private readonly ReplaySubject<ActivationContext> _activationSubject = new(1);
	public IObservable<ActivationContext> Activated => _activationSubject.AsObservable();

	/// <summary>
	/// Subclasses add their subscriptions here, and they are released when the card is disposed.
	/// </summary>
	protected readonly CompositeDisposable Cleanup = new();

	protected void Activate(ActivationContext context) => _activationSubject.OnNext(context);

	/// <summary>
	/// Both disposables are released only on the disposing path; the base class then runs in either
	/// case.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing) {
			Cleanup?.Dispose();
			_activationSubject?.Dispose();
		}

		base.Dispose(disposing);
	}
}
