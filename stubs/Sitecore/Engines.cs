/*
 * Stand-in for Sitecore's data engine: every item change runs as a command between a before-event
 * and an after-event. A before-event handler that throws stops the change.
 */
using System;
using Sitecore.Data.Engines.DataCommands;
using Sitecore.Data.Events;
using Sitecore.Data.Items;

namespace Sitecore.Data.Events
{
    public sealed class ExecutingEventArgs<TCommand> : EventArgs { public ExecutingEventArgs(TCommand command) { Command = command; } public TCommand Command { get; } }
    public sealed class ExecutedEventArgs<TCommand> : EventArgs { public ExecutedEventArgs(TCommand command) { Command = command; } public TCommand Command { get; } }
}

namespace Sitecore.Data.Engines.DataCommands
{
    public sealed class SaveItemCommand { public Item Item { get; internal set; } public ItemChanges Changes { get; internal set; } }
    public sealed class CreateItemCommand { public Item Destination { get; internal set; } public string ItemName { get; internal set; } public ID TemplateId { get; internal set; } }
    public sealed class AddFromTemplateCommand { public Item Destination { get; internal set; } public string ItemName { get; internal set; } public ID TemplateId { get; internal set; } public ID NewId { get; internal set; } }
    public sealed class DeleteItemCommand { public Item Item { get; internal set; } }
    public sealed class MoveItemCommand { public Item Item { get; internal set; } public Item Destination { get; internal set; } }
    public sealed class CopyItemCommand { public Item Source { get; internal set; } public Item Destination { get; internal set; } public string CopyName { get; internal set; } }
    public sealed class AddVersionCommand { public Item Item { get; internal set; } }
    public sealed class RemoveVersionCommand { public Item Item { get; internal set; } }
}

namespace Sitecore.Data.Engines
{
    public sealed class DataEngine
    {
        public event EventHandler<ExecutingEventArgs<SaveItemCommand>> SavingItem;
        public event EventHandler<ExecutedEventArgs<SaveItemCommand>> SavedItem;
        public event EventHandler<ExecutingEventArgs<CreateItemCommand>> CreatingItem;
        public event EventHandler<ExecutedEventArgs<CreateItemCommand>> CreatedItem;
        public event EventHandler<ExecutingEventArgs<AddFromTemplateCommand>> AddingFromTemplate;
        public event EventHandler<ExecutedEventArgs<AddFromTemplateCommand>> AddedFromTemplate;
        public event EventHandler<ExecutingEventArgs<DeleteItemCommand>> DeletingItem;
        public event EventHandler<ExecutedEventArgs<DeleteItemCommand>> DeletedItem;
        public event EventHandler<ExecutingEventArgs<MoveItemCommand>> MovingItem;
        public event EventHandler<ExecutedEventArgs<MoveItemCommand>> MovedItem;
        public event EventHandler<ExecutingEventArgs<CopyItemCommand>> CopyingItem;
        public event EventHandler<ExecutedEventArgs<CopyItemCommand>> CopiedItem;
        public event EventHandler<ExecutingEventArgs<AddVersionCommand>> AddingVersion;
        public event EventHandler<ExecutedEventArgs<AddVersionCommand>> AddedVersion;
        public event EventHandler<ExecutingEventArgs<RemoveVersionCommand>> RemovingVersion;
        public event EventHandler<ExecutedEventArgs<RemoveVersionCommand>> RemovedVersion;

        internal T Run<TCommand, T>(TCommand command, Func<T> action)
        {
            Raise(command, true);
            var result = action();
            Raise(command, false);
            return result;
        }

        private void Raise<TCommand>(TCommand command, bool before)
        {
            switch (command)
            {
                case SaveItemCommand c: if (before) SavingItem?.Invoke(this, new ExecutingEventArgs<SaveItemCommand>(c)); else SavedItem?.Invoke(this, new ExecutedEventArgs<SaveItemCommand>(c)); break;
                case CreateItemCommand c: if (before) CreatingItem?.Invoke(this, new ExecutingEventArgs<CreateItemCommand>(c)); else CreatedItem?.Invoke(this, new ExecutedEventArgs<CreateItemCommand>(c)); break;
                case AddFromTemplateCommand c: if (before) AddingFromTemplate?.Invoke(this, new ExecutingEventArgs<AddFromTemplateCommand>(c)); else AddedFromTemplate?.Invoke(this, new ExecutedEventArgs<AddFromTemplateCommand>(c)); break;
                case DeleteItemCommand c: if (before) DeletingItem?.Invoke(this, new ExecutingEventArgs<DeleteItemCommand>(c)); else DeletedItem?.Invoke(this, new ExecutedEventArgs<DeleteItemCommand>(c)); break;
                case MoveItemCommand c: if (before) MovingItem?.Invoke(this, new ExecutingEventArgs<MoveItemCommand>(c)); else MovedItem?.Invoke(this, new ExecutedEventArgs<MoveItemCommand>(c)); break;
                case CopyItemCommand c: if (before) CopyingItem?.Invoke(this, new ExecutingEventArgs<CopyItemCommand>(c)); else CopiedItem?.Invoke(this, new ExecutedEventArgs<CopyItemCommand>(c)); break;
                case AddVersionCommand c: if (before) AddingVersion?.Invoke(this, new ExecutingEventArgs<AddVersionCommand>(c)); else AddedVersion?.Invoke(this, new ExecutedEventArgs<AddVersionCommand>(c)); break;
                case RemoveVersionCommand c: if (before) RemovingVersion?.Invoke(this, new ExecutingEventArgs<RemoveVersionCommand>(c)); else RemovedVersion?.Invoke(this, new ExecutedEventArgs<RemoveVersionCommand>(c)); break;
            }
        }
    }
}
