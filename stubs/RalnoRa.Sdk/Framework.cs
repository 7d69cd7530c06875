// Stand-in for the host program's SDK (framework): dialogs on the console, commands. See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RalnoRa.Framework
{
    public enum MessageButton { OK, YesNo }
    public enum MessageResult { OK, Yes, No, Cancel }
    public enum ViewMessageImage { Information, Exclamation, Error }
    public enum ItemTemplate { Default, Password, Nif }

    /// <summary>
    /// The host's dialogs, read and written on the console: end of input cancels.
    /// </summary>
    public static class MessageDispatcher
    {
        public static MessageResult Show(string message) => Show(message, string.Empty, MessageButton.OK);

        public static MessageResult Show(string message, string caption, MessageButton buttons)
        {
            Console.WriteLine(string.IsNullOrEmpty(caption) ? message : $"[{caption}] {message}");
            if (buttons != MessageButton.YesNo) return MessageResult.OK;
            Console.Write("(S/N): ");
            var answer = Console.ReadLine();
            return answer != null && answer.Trim().StartsWith("s", StringComparison.OrdinalIgnoreCase) ? MessageResult.Yes : MessageResult.No;
        }

        public static void ViewMessage(ViewMessageImage image, string caption, string message) => Console.WriteLine($"[{image}] {caption}: {message}");

        /// <summary>
        /// Asks each field (Enter keeps its value), then runs the validators; a refusal asks again.
        /// </summary>
        public static bool RequestData(string caption, params BaseRequestItem[] items)
        {
            while (true)
            {
                Console.WriteLine($"== {caption} ==");
                foreach (var item in items.Where(x => !(x is RequestItemValidator)))
                {
                    if (!item.Ask()) return false;
                }
                if (items.OfType<RequestItemValidator>().All(v => v.Validate(items))) return true;
            }
        }
    }

    public abstract class BaseRequestItem
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Caption { get; protected set; }
        public bool IsRequired { get; set; }
        public ItemTemplate Template { get; set; }

        protected abstract string Shown { get; }
        protected abstract bool TrySet(string text);

        /// <summary>False on end of input.</summary>
        internal virtual bool Ask()
        {
            while (true)
            {
                Console.Write($"{Caption} [{(Template == ItemTemplate.Password ? "***" : Shown)}]: ");
                var line = Console.ReadLine();
                if (line == null) return false;
                if (line.Length == 0 ? !IsRequired || !string.IsNullOrEmpty(Shown) : TrySet(line.Trim())) return true;
                Console.WriteLine("Valor inválido.");
            }
        }
    }

    public class RequestItem<T> : BaseRequestItem
    {
        public RequestItem(string caption, T value) { Caption = caption; Value = value; }
        public T Value { get; set; }
        protected override string Shown => Value?.ToString();

        protected override bool TrySet(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T)); return true; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }
    }

    /// <summary>A choice from a list; an answer is taken by value or by the shown text.</summary>
    public class RequestItemOptions<T> : BaseRequestItem
    {
        readonly List<T> options;
        readonly Func<T, object> value, display;

        public RequestItemOptions(string caption, T value, IEnumerable<T> options) : this(caption, value, options, x => x, x => x) { }

        internal RequestItemOptions(string caption, T selected, IEnumerable<T> options, Func<T, object> value, Func<T, object> display)
        {
            Caption = caption;
            this.options = options.ToList();
            this.value = value;
            this.display = display;
            SelectedValue = selected;
        }

        protected object SelectedValue { get; set; }
        public T Value => options.FirstOrDefault(x => Equals(value(x), SelectedValue));
        protected override string Shown => Value == null ? SelectedValue?.ToString() : display(Value)?.ToString();

        protected override bool TrySet(string text)
        {
            var match = options.FirstOrDefault(x => string.Equals(value(x)?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                ?? options.FirstOrDefault(x => string.Equals(display(x)?.ToString(), text, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            SelectedValue = value(match);
            return true;
        }

        internal override bool Ask()
        {
            if (options.Count <= 30) Console.WriteLine(string.Join(Environment.NewLine, options.Select(x => Equals(value(x), display(x)) ? $"  {value(x)}" : $"  {value(x)} {display(x)}")));
            return base.Ask();
        }
    }

    /// <summary>A choice from a list of objects, named by their display and value members.</summary>
    public class RequestItemOptions : RequestItemOptions<object>
    {
        public RequestItemOptions(string caption, object value, IEnumerable options, string displayMember, string valueMember)
            : base(caption, value, options.Cast<object>(), x => Member(x, valueMember), x => Member(x, displayMember)) { }

        public new object Value => SelectedValue;

        static object Member(object item, string name) => item.GetType().GetProperty(name).GetValue(item);
    }

    public class RequestItemValidator : BaseRequestItem
    {
        readonly Func<BaseRequestItem[], bool> validate;
        public RequestItemValidator(Func<BaseRequestItem[], bool> validate) { this.validate = validate; }
        public bool Validate(BaseRequestItem[] allValues) => validate(allValues);
        protected override string Shown => null;
        protected override bool TrySet(string text) => true;
    }

    public class TextRequest
    {
        public bool RequestText(string caption, ref string value)
        {
            Console.Write($"{caption} ");
            var line = Console.ReadLine();
            if (line == null) return false;
            value = line;
            return true;
        }
    }

    public class CommandParameter
    {
        public CommandParameter(string name) { Name = name; }
        public string Name { get; }
    }

    public class DelegateCommand<T>
    {
        readonly Action<T> execute;
        public DelegateCommand(string id, Action<T> execute) { Id = id; this.execute = execute; }
        public string Id { get; }
        public void Execute(T parameter) => execute(parameter);
    }

    public static class CommandBroker
    {
        static readonly Dictionary<string, DelegateCommand<CommandParameter>> commands = new Dictionary<string, DelegateCommand<CommandParameter>>();

        public static void Register(DelegateCommand<CommandParameter> command) => commands[command.Id] = command;

        public static bool Execute(string id, CommandParameter parameter)
        {
            if (!commands.TryGetValue(id, out var command)) return false;
            command.Execute(parameter);
            return true;
        }
    }

    public class MenuButton
    {
        public MenuButton(string name) { Name = name; }
        public string Name { get; }
        public string Caption { get; set; }
        public string CommandID { get; set; }
        public Uri Icon { get; set; }
        public CommandParameter CommandParameter { get; set; }
    }

    public abstract class ViewModelBase<T> { }

    public interface IViewManager { }

    /// <summary>The host's shared images.</summary>
    public static class Resources
    {
        public static HostImages ResourceManager { get; } = new HostImages();
    }

    public class HostImages
    {
        public Uri GetImage(string path) => new Uri("pack://application:,,,/RalnoRa.Sdk;component/Images/" + path);
    }
}
