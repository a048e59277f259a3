using System;
using PDTClient.CoreDll;

using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Media;
using Timer = System.Windows.Forms.Timer;

namespace PDTClient
{
	/// <summary>
	/// Обработчик интерфейса пользователя.
	/// </summary>
	internal class PDTHandler
	{
		/// <summary>
		/// Форма, на которой находятся элементы интерфейса.
		/// </summary>
		private Form Form;

		/// <summary>
		/// Устройство ввода, содержит механизмы ввода данных.
		/// </summary>
		private PDTDevice PDTDevice;

		/// <summary>
		/// Провайдер, выполняет команды, получает значения переменных.
		/// </summary>
		private PDTProvider PDTProvider;

		/// <summary>
		/// Экран, содержит набор элементов интерфейса для отображения.
		/// </summary>
		private PDTScreen PDTScreen;

		/// <summary>
		/// Количество символов в строке.
		/// </summary>
		private int XCount;

		/// <summary>
		/// Количество символов в столбце.
		/// </summary>
		private int YCount;

		/// <summary>
		/// Поток, выполняющий сценарий клиента.
		/// </summary>
		private Thread PDTThread;

		/// <summary>
		/// Режим ввода.
		/// </summary>
		private InputMode InputMode;

		/// <summary>
		/// Событие выполнения ввода.
		/// </summary>
		private AutoResetEvent InputEvent;

		/// <summary>
		/// Введённые данные.
		/// </summary>
		private string Input;

		/// <summary>
		/// Переменная, соответствующая введённым данным.
		/// </summary>
		private string Variable;
		
		/// <summary>
		/// Координата X.
		/// </summary>
		private int tX;
		
		/// <summary>
		/// Координата Y.
		/// </summary>
		private int tY;
		
		/// <summary>
		/// Инверсия цвета текста.
		/// </summary>
		private bool tInverse;
		
		/// <summary>
		/// Выравнивание текста.
		/// </summary>
		private StringAlignment tAlignment;
		
		/// <summary>
		/// Текст.
		/// </summary>
		private string tText;
		
		/// <summary>
		/// Длина строки (дополнение пробелами/обрезка).
		/// </summary>
		private int tLength;
		
		/// <summary>
		/// Значение по умолчанию (для режима редактирования).
		/// </summary>
		private string tDefault;
		
		/// <summary>
		/// Только числовой ввод (режим редактирования).
		/// </summary>
		private bool tNumeric;
		
		/// <summary>
		/// Наличие выхода в качестве опции (режим меню).
		/// </summary>
		private bool tExitOption;
		
		/// <summary>
		/// Интервал срабатывания таймера.
		/// </summary>
		private int tTimerValue;
		
		/// <summary>
		/// Отмена сканирования (режим сканирования).
		/// </summary>
		private bool tNotScan;
		
		/// <summary>
		/// Цвет текста (для отдельного элемента).
		/// </summary>
		private Brush tForeColor;
		
		/// <summary>
		/// Цвет фона (для отдельного элемента).
		/// </summary>
		private Brush tBackColor;
		
		/// <summary>
		/// Словарь цветов.
		/// </summary>
		private Dictionary<string, Brush> tBrushes;

		/// <summary>
		/// Сигнализирует о том, что сработал таймер.
		/// </summary>
		private bool TimerTick;
		
		/// <summary>
		/// Таймер.
		/// </summary>
		private Timer Timer;

		/// <summary>
		/// Идентификаторы пунктов меню.
		/// </summary>
		private List<string> MenuIDs;
		
		/// <summary>
		/// Наименования пунктов меню.
		/// </summary>
		private List<string> MenuNames;

		/// <summary>
		/// Элементы интерфейса для отображения пунктов меню.
		/// </summary>
		private List<PDTField> MenuFields;
		
		/// <summary>
		/// Индекс первого видимого пункта.
		/// </summary>
		private int TopMenuItem;
		
		/// <summary>
		/// Индекс выбранного пункта.
		/// </summary>
		private int SelMenuItem;

		/// <summary>
		/// Элемент интерфейса для ввода (режим редактирования).
		/// </summary>
		private PDTField InputField;

		/// <summary>
		/// Графика для отображения последнего нажатия клавиши.
		/// </summary>
		private Bitmap KeyPress;

		/// <summary>
		/// Последнее нажатая клавиша.
		/// </summary>
		private char KeyPressChar;
		
		/// <summary>
		/// Таймер для ожидания нажатия клавиш ввода (режим сканирования).
		/// </summary>
		private Timer KeyWaitTimer;

		/// <summary>
		/// Таймер для отображения символа нажатой клавиши.
		/// </summary>
		private Timer KeyShowTimer;

		/// <summary>
		/// Версия клиента.
		/// </summary>
		private string Version;

		/// <summary>
		/// Основной и неосновной номер версии клиента.
		/// </summary>
		private string MajorMinor;

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="Form">Форма, на которой находятся элементы интерфейса.</param>
		/// <param name="Device">Устройство ввода, содержит механизмы ввода данных.</param>
		/// <param name="Provider">Провайдер, выполняет команды, получает значения переменных.</param>
		/// <param name="OnTimerTick">Обработчик таймера в основной форме.</param>
		public PDTHandler(Form Form, PDTDevice Device, PDTProvider Provider, EventHandler OnTimerTick)
		{
			Version Version = Assembly.GetExecutingAssembly().GetName().Version;
			this.Version = Version.ToString();
			MajorMinor = Version.Major.ToString() + "." + Version.Minor.ToString();

			this.Form = Form;
			this.PDTDevice = Device;
			this.PDTProvider = Provider;

			KeyPress = new Bitmap(PDTUI.XYKoeff * 120, PDTUI.XYKoeff * 120);

			XCount = Form.Width / PDTUI.CharWidth;
			YCount = PDTUI.LineCount;

			tBrushes = new Dictionary<string, Brush>(4);
			
			MenuIDs = new List<string>(50);
			MenuNames = new List<string>(50);
			// One menu row per screen line below the title and underline rows.
			MenuFields = new List<PDTField>(YCount - 2);

			InputField = null;

			PDTScreen = new PDTScreen(Form.Width, Form.Height, XCount, YCount, PDTUI.BackColor);
			StartScreen();

			InputMode = InputMode.None;
			InputEvent = new AutoResetEvent(false);
			Input = string.Empty;
			Variable = string.Empty;

			TimerTick = false;
			Timer = new Timer();
			Timer.Tick += OnTimerTick;
			KeyWaitTimer = new Timer();
			KeyWaitTimer.Interval = PDTUI.KeyPressTimeout;
			KeyWaitTimer.Tick += OnTimerTick;
			KeyShowTimer = new Timer();
			// The pressed-key overlay stays visible for at least 700 ms even when the key wait
			// timeout is shorter.
			if (PDTUI.KeyPressTimeout < 700)
			{
				KeyShowTimer.Interval = 700;
			}
			else
			{
				KeyShowTimer.Interval = PDTUI.KeyPressTimeout;
			}
			KeyShowTimer.Tick += OnTimerTick;

			PDTThread = new Thread(Execute);
			PDTThread.Start();
		}

		/// <summary>
		/// Освобождает ресурсы, прекращает выполнение клиента.
		/// </summary>
		public void Stop()
		{
			// Aborts the script thread even if it is blocked waiting for input.
			if (PDTThread != null)
			{
				PDTThread.Abort(); PDTThread = null;
			}
			if (Timer != null)
			{
				Timer.Enabled = false;
				Timer.Dispose(); Timer = null;
			}
			if (KeyWaitTimer != null)
			{
				KeyWaitTimer.Enabled = false;
				KeyWaitTimer.Dispose(); KeyWaitTimer = null;
			}
			if (KeyShowTimer != null)
			{
				KeyShowTimer.Enabled = false;
				KeyShowTimer.Dispose(); KeyShowTimer = null;
			}
			if (PDTScreen != null)
			{
				PDTScreen.Dispose(); PDTScreen = null;
			}
			if (KeyPress != null)
			{
				KeyPress.Dispose(); KeyPress = null;
			}
			MenuFields.Clear();
			MenuNames.Clear();
			MenuIDs.Clear();
			tBrushes.Clear();
		}

		/// <summary>
		/// Поиск кисти с заданным именем цвета.
		/// </summary>
		/// <param name="ColorName">Имя цвета.</param>
		/// <returns>Найденная кисть.</returns>
		private Brush GetBrush(string ColorName)
		{
			// Верхний регистр
			ColorName = ColorName.ToUpper();

			// Результат
			Brush Result = null;

			// Поиск по словарю
			if (tBrushes.ContainsKey(ColorName))
			{
				Result = tBrushes[ColorName];
			}
			else
			{
				// Создание кисти
				Color Color = PDTUI.GetColor(ColorName);
				if (!Color.IsEmpty)
				{
					Result = new SolidBrush(Color);
					tBrushes.Add(ColorName, Result);
				}
			}

			return Result;
		}

		/// <summary>
		/// Обработка результата сканирования.
		/// </summary>
		/// <param name="Barcode">Штрихкод.</param>
		public void DoBarcodeScan(string Barcode)
		{
			// Scan and Edit are flags: in edit mode a barcode is appended to the field, in a pure
			// scan wait it replaces the input and completes the wait immediately.
			if ((InputMode & InputMode.Scan) == InputMode.Scan)
			{
				if ((InputMode & InputMode.Edit) == InputMode.Edit)
				{
					Input += Barcode;
					InputField.Text = Input;
					Redraw();
				}
				else
				{
					Input = Barcode;
					InputMode = InputMode.None;
					InputEvent.Set();
				}
			}
		}

		/// <summary>
		/// Обработка нажатия клавиш.
		/// </summary>
		/// <param name="KeyChar">Клавиша в видел символа.</param>
		public void DoKeyPress(char KeyChar)
		{
			// Преобразование разделителей для чисел
			if (tNumeric && KeyChar == ',')
			{
				KeyChar = '.';
			}

			// KeyPress и KeyDown вызываются подряд, буфера нет, игнорировать Enter
			if (KeyChar >= ' ')
			{
				if ((InputMode & InputMode.Edit) == InputMode.Edit)
				{
					// Недопустимые нечисловые символы при числовом вводе только отображаются
					if (tNumeric && !char.IsNumber(KeyChar))
					{
						// A non-digit is accepted in numeric mode only as the first decimal point
						// after at least one digit; for example "12" then "." gives "12.", but "."
						// on an empty field or a second "." is only flashed on screen.
						if (KeyChar != '.' || Input.IndexOf('.') != -1 || Input.Length <= 0)
						{
							ProcessKeyPress(KeyChar); return;
						}
					}
					
					Input += KeyChar.ToString().ToUpper();
					InputField.Text = Input;
					Redraw();
				}
				// Exact equality, so a combined Edit|Scan mode collects characters only through
				// the edit branch above.
				if (InputMode == InputMode.Scan)
				{
					Input += KeyChar;
					ProcessKeyPress(KeyChar);
				}
			}
		}

		/// <summary>
		/// Обработка нажатия специальных клавиш и кодов символов или их отсутствия.
		/// </summary>
		/// <param name="KeyCode">Код клавиши.</param>
		public void DoKeyDown(Keys KeyCode)
		{
			switch (KeyCode)
			{
				case Keys.Back:	// BackSpace
					if ((InputMode & InputMode.Edit) == InputMode.Edit)
					{
						if (Input.Length > 0)
						{
							Input = Input.Substring(0, Input.Length - 1);
							InputField.Text = Input;
							Redraw();
						}
					}
					
					if (InputMode == InputMode.Scan)
					{
						Input = string.Empty;
					}
					break;

				case Keys.Enter:// Со сканером не работает
					// In a pure scan wait bound to a variable, Enter completes only after
					// something was typed; a key wait with no variable completes on Enter alone.
					if (InputMode != InputMode.None &&
						(InputMode != InputMode.Scan ||
						Variable.Length == 0 || Input.Length > 0))
					{
						KeyPressChar = '\0';
						KeyShowTimer.Enabled = false;
						InputMode = InputMode.None;
						InputEvent.Set();
					}
					break;

				case Keys.Escape:
					if ((InputMode & InputMode.Menu) == InputMode.Menu)
					{
						if (tExitOption)
						{
							// "-1" is the ID ExecuteMenu gives the added exit item, so Escape
							// behaves like choosing it.
							Input = (-1).ToString();
							InputMode = InputMode.None;
							InputEvent.Set();
						}
					}
					else if ((InputMode & InputMode.Edit) == InputMode.Edit)
					{
						if (Input.Length > 0)
						{
							Input = string.Empty;
							InputField.Text = string.Empty;
							Redraw();
						}
					}
					else if (InputMode == InputMode.Scan)
					{
						// Escape in a key or scan wait returns "X" as the answer.
						Input = 'X'.ToString();
						InputMode = InputMode.None;
						InputEvent.Set();
					}
					break;

				case Keys.Left: // Налево
					if (MoveLeft())
					{
						Redraw();
					}
					break;

				case Keys.Right: // Направо
					if (MoveRight())
					{
						Redraw();
					}
					break;

				case Keys.Up: // Вверх
					if ((InputMode & InputMode.Menu) == InputMode.Menu)
					{
						if (MenuMoveUp())
						{
							Redraw();
						}
					}
					break;

				case Keys.Down: // Вниз
					if ((InputMode & InputMode.Menu) == InputMode.Menu)
					{
						if (MenuMoveDown())
						{
							Redraw();
						}
					}
					break;

				// D2 and D5 page the menu, matching the up and down positions on a numeric keypad.
				case Keys.D2: // Вверх на страницу
					if ((InputMode & InputMode.Menu) == InputMode.Menu)
					{
						if (MenuPageUp())
						{
							Redraw();
						}
					}
					break;

				case Keys.D5: // Вниз на страницу
					if ((InputMode & InputMode.Menu) == InputMode.Menu)
					{
						if (MenuPageDown())
						{
							Redraw();
						}
					}
					break;
			}
		}

		/// <summary>
		/// Обработка отжатия клавиш.
		/// </summary>
		/// <param name="KeyCode">Код клавиши.</param>
		public void DoKeyUp(Keys KeyCode)
		{
		}

		/// <summary>
		/// Обработка срабатывания таймеров.
		/// </summary>
		/// <param name="Timer">Исходный таймер.</param>
		public void DoTimerTick(Timer Timer)
		{
			// Таймер в стоке меню
			if (Timer == this.Timer && InputMode != InputMode.None)
			{
				// The script timer ends any active wait; TimerTick tells the script thread the
				// wait ended by timeout, not input.
				TimerTick = true; InputMode = InputMode.None; InputEvent.Set();
			}

			// Таймер между нажатиями клавиш
			if (Timer == KeyWaitTimer && InputMode == InputMode.Scan)
			{
				InputMode = InputMode.None; InputEvent.Set();
			}

			// Таймер отображения последней нажатой клавиши
			if (Timer == KeyShowTimer && KeyPressChar != '\0')
			{
				KeyPressChar = '\0'; Redraw(true);
			}

			// Общий отбой
			Timer.Enabled = false;
		}

		/// <summary>
		/// Отрисовывает элементы интерфейса.
		/// </summary>
		/// <param name="Graphics">Закешированная графика.</param>
		public void DoPaint(Graphics Graphics)
		{
			// Вывод клиента
			PDTScreen.Paint(Graphics);

			// Отображение последней нажатой клавиши
			if (KeyPressChar != '\0')
			{
				using (Graphics KeyGraphics = Graphics.FromImage(KeyPress))
				{
					Rectangle Rect = new Rectangle(0, 0, KeyPress.Width, KeyPress.Height);
					KeyGraphics.FillRectangle(PDTUI.BackAltColor, Rect);

					StringFormat StringFormat = new StringFormat(StringFormatFlags.NoClip);
					StringFormat.Alignment = StringAlignment.Center;
					StringFormat.LineAlignment = StringAlignment.Center;
					KeyGraphics.DrawString(KeyPressChar.ToString().ToUpper(), PDTUI.FontKey, PDTUI.ForeColor, Rect, StringFormat);
					StringFormat.Dispose();

					int X = (this.Form.Width - KeyPress.Width) / 2;
					// The overlay is centred horizontally and placed two thirds of the way down
					// the free vertical space.
					int Y = (this.Form.Height - KeyPress.Height) * 2 / 3;
					GraphicsEx.DrawImage(Graphics, KeyPress, 215, X, Y);
				}
			}
		}

		/// <summary>
		/// Перерисовка содержимого формы.
		/// </summary>
		private void Redraw()
		{
			Redraw(false);
		}

		/// <summary>
		/// Перерисовка содержимого формы.
		/// </summary>
		/// <param name="BypassUpdate">Фоновый процесс обновления.</param>
		private void Redraw(bool BypassUpdate)
		{
			// Для нажатия клавиш буферизация не ускоряет процесс, экран лагает
			if (BypassUpdate)
			{
				Form.Invalidate(); return;
			}

			// Фоновый процесс(буферизация ускоряет перетирание)
			ThreadPool.QueueUserWorkItem(state =>
			{
				// Обновление кеша
				PDTScreen.Update();

				// Перекешированные элементы интерфейса отобразятся в DoPaint
				Form.Invoke(new Action(() =>
				{
					Form.Invalidate();
				}));
			});
		}

		/// <summary>
		/// Отрисовка и обработка событий нажатия последней нажатой клавиши.
		/// </summary>
		/// <param name="KeyChar">Последняя нажатой клавиша.</param>
		private void ProcessKeyPress(char KeyChar)
		{
			// Перерисовка экрана
			KeyPressChar = KeyChar; Redraw(true);

			// Перезапуск ожидания следующего нажатия
			KeyWaitTimer.Enabled = false; KeyWaitTimer.Enabled = true;

			// Изображение последней нажатой клавиши
			KeyShowTimer.Enabled = false; KeyShowTimer.Enabled = true;
		}

		/// <summary>
		/// Сдвиг элементов интерфейса влево.
		/// </summary>
		/// <returns>Признак, что был сдвиг.</returns>
		private bool MoveLeft()
		{
			bool Result = false;
			foreach (PDTField Field in PDTScreen)
			{
				if (Field.Offset > 0)
				{
					Field.Offset--; Result = true;
				}
			}

			return Result;
		}

		/// <summary>
		/// Сдвиг элементов интерфейса вправо.
		/// </summary>
		/// <returns>Признак, что был сдвиг.</returns>
		private bool MoveRight()
		{
			bool Result = false;
			foreach (PDTField Field in PDTScreen)
			{
				if (Field.Clipped)
				{
					Field.Offset++; Result = true;
				}
			}

			return Result;
		}

		/// <summary>
		/// Перемещение по пунктам меню вверх.
		/// </summary>
		/// <returns>Признак, что было перемещение.</returns>
		private bool MenuMoveUp()
		{
			bool Result = false;
			if (SelMenuItem > 0)
			{
				SelMenuItem--;
				if (SelMenuItem < TopMenuItem)
				{
					TopMenuItem = SelMenuItem;
				}
				// Keeps one item of context above the selection while scrolling up, unless the
				// first item is selected.
				if (SelMenuItem > 0 && SelMenuItem == TopMenuItem)
				{
					TopMenuItem--;
				}
				AsjustMenu();
				Result = true;
			}

			return Result;
		}

		/// <summary>
		/// Перемещение по пунктам меню вниз.
		/// </summary>
		/// <returns>Признак, что было перемещение.</returns>
		private bool MenuMoveDown()
		{
			bool Result = false;
			if (SelMenuItem < MenuNames.Count - 1)
			{
				SelMenuItem++;
				if (SelMenuItem > MenuFields.Count - 1 + TopMenuItem)
				{
					TopMenuItem = SelMenuItem - MenuFields.Count + 1;
				}
				// Keeps one item visible below the selection while scrolling down, unless the last
				// item is selected.
				if (SelMenuItem < MenuNames.Count - 1 && SelMenuItem == MenuFields.Count - 1 + TopMenuItem)
				{
					TopMenuItem++;
				}
				AsjustMenu();
				Result = true;
			}

			return Result;
		}

		/// <summary>
		/// Перемещение по пунктам меню вверх на страницу.
		/// </summary>
		/// <returns>Признак, что было перемещение.</returns>
		private bool MenuPageUp()
		{
			bool Result = false;
			if (TopMenuItem > 0)
			{
				// The selection keeps its row on the page; for example, with 10 rows, top 15 and
				// selection 17, paging up gives top 5 and selection 7.
				int SelPos = SelMenuItem - TopMenuItem;
				TopMenuItem -= MenuFields.Count;
				if (TopMenuItem < 0)
				{
					TopMenuItem = 0;
				}
				SelMenuItem = TopMenuItem + SelPos;
				AsjustMenu();
				Result = true;
			}

			return Result;
		}

		/// <summary>
		/// Перемещение по пунктам меню вниз на страницу.
		/// </summary>
		/// <returns>Признак, что было перемещение.</returns>
		private bool MenuPageDown()
		{
			bool Result = false;
			// Paging down stops when the last item reaches the bottom row; for example, 25 items
			// and 10 rows give a maximum top of 15.
			if (TopMenuItem < MenuNames.Count - MenuFields.Count)
			{
				int SelPos = SelMenuItem - TopMenuItem;
				TopMenuItem += MenuFields.Count;
				if (TopMenuItem > MenuNames.Count - MenuFields.Count)
				{
					TopMenuItem = MenuNames.Count - MenuFields.Count;
				}
				SelMenuItem = TopMenuItem + SelPos;
				AsjustMenu();
				Result = true;
			}

			return Result;
		}

		/// <summary>
		/// Подготавливает начальный экран.
		/// </summary>
		private void StartScreen()
		{
			PDTScreen.Clear();
			PDTScreen.Add(new PDTField(0, 4, -1,
				"NORVEX SKLAD", StringAlignment.Center, PDTUI.FontAlt, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 6, -1,
				"Клиент терминала сбора", StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 7, -1,
				"данных, версия " + MajorMinor, StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));

			PDTScreen.Add(new PDTField(0, 10, -1,
				"ПОДКЛЮЧЕНИЕ К СИСТЕМЕ", StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 11, -1,
				"...", StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));

			PDTScreen.Update();
		}

		/// <summary>
		/// Обнуляет свойства элементов интерфейса.
		/// </summary>
		private void Clear()
		{
			// LENGTH -1 means no padding or truncation; the script issues CLEAR to reset these
			// settings between elements.
			tX = tY = 0; tInverse = false; tAlignment = StringAlignment.Near;
			tText = string.Empty; tLength = -1; tDefault = string.Empty;
			tNumeric = false; tExitOption = false; tNotScan = false;
			tForeColor = null; tBackColor = null;
		}

		/// <summary>
		/// Подготавливает экран для меню.
		/// </summary>
		/// <param name="Title">Заголовок меню.</param>
		private void StartMenu(string Title)
		{
			MenuIDs.Clear();
			MenuNames.Clear();
			MenuFields.Clear();
			// -1 marks an empty menu; ExecuteMenu sets both to 0 only when there are items.
			TopMenuItem = SelMenuItem = -1;

			PDTScreen.Clear();
			PDTScreen.Add(new PDTField(0, 0, -1,
				Title, StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 1, -1,
				"", StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, PDTUI.UnderlineColor));

			for (int i = 2; i < YCount; i++)
			{
				PDTField PDTField = new PDTField(0, i,
					-1, "", StringAlignment.Center, PDTUI.Font, null, null, null);
				MenuFields.Add(PDTField);
				PDTScreen.Add(PDTField, true);
			}
		}

		/// <summary>
		/// Подготавливает данные для опций меню.
		/// </summary>
		/// <param name="Name">Имя переменной.</param>
		private void ExecuteMenu(string Name)
		{
			// The exit item is appended after the script's items, so it is always last.
			if (tExitOption)
			{
				MenuIDs.Add("-1");
				MenuNames.Add("Выход");
			}
			if (MenuNames.Count > 0)
			{
				TopMenuItem = SelMenuItem = 0;
				AsjustMenu();
			}
		}

		/// <summary>
		/// Подготавливает вывод опций меню.
		/// </summary>
		private void AsjustMenu()
		{
			try
			{
				// With no selected item, for example an empty menu, the catch leaves Input empty.
				Input = MenuIDs[SelMenuItem];
			}
			catch
			{
				Input = "";
			}

			// With fewer items than rows, the rows after the last item keep their earlier text.
			for (int i = 0; i < MenuNames.Count && i < MenuFields.Count; i++)
			{
				MenuFields[i].Text = MenuNames[TopMenuItem + i];
				MenuFields[i].Offset = 0;
				MenuFields[i].Clipped = false;
				if (TopMenuItem + i == SelMenuItem)
				{
					MenuFields[i].ForeColor = PDTUI.ForeInvColor;
					MenuFields[i].BackColor = PDTUI.BackInvColor;
				}
				else
				{
					MenuFields[i].ForeColor = PDTUI.ForeColor;
					if (i % 2 == 0)
					{
						MenuFields[i].BackColor = PDTUI.BackColor;
					}
					else
					{
						MenuFields[i].BackColor = PDTUI.BackAltColor;
					}
				}
				MenuFields[i].UnderlineColor = PDTUI.UnderlineColor;
			}
		}

		/// <summary>
		/// Подготавливает вывод текста.
		/// </summary>
		private void MakePrint()
		{
			// Если координата больше разрешённой, не выводим, а то строку переносит (NoWrap не устанавливается)
			if (tY > YCount - 1)
			{
				return;
			}

			// Цвета по умолчанию
			Brush ForeColor = PDTUI.ForeColor; 
			Brush BackColor = null;
			if (tInverse)
			{
				// Инверсия цвета
				ForeColor = PDTUI.ForeInvColor; 
				BackColor = PDTUI.BackInvColor;
			}
			if (tForeColor != null)
			{
				// Цвет для элемента
				ForeColor = tForeColor;
			}
			if (tBackColor != null)
			{
				// Цвет для элемента
				BackColor = tBackColor;
			}

			PDTScreen.Add(new PDTField(tX, tY, tLength, tText, tAlignment, PDTUI.Font, ForeColor, BackColor, null));
		}

		/// <summary>
		/// Подготавливает вывод строки ввода.
		/// </summary>
		private void MakeInput()
		{
			// Ограничение по координате
			if (tY > YCount - 1)
			{
			    tY = YCount - 1;
			}
			
			// Цвета по умолчанию
			Brush ForeColor = PDTUI.ForeColor;
			Brush BackColor = PDTUI.BackAltColor;
			
			if (tForeColor != null)
			{
				// Цвет для элемента
				ForeColor = tForeColor;
			}
			if (tBackColor != null)
			{
				// Цвет для элемента
				BackColor = tBackColor;
			}
			
			InputField = new PDTField(tX, tY, tLength, tDefault, StringAlignment.Center,
				PDTUI.FontAlt, ForeColor, BackColor, PDTUI.UnderlineColor);
			PDTScreen.Add(InputField);
		}

		/// <summary>
		/// Подготавливает вывод сообщения об ошибки.
		/// </summary>
		/// <param name="Mode">Режим перезапуска.</param>
		/// <returns>Признак, что обработка окончена.</returns>
		private bool Error(ref ExecuteModes Mode)
		{
			PDTScreen.Clear();
			PDTScreen.Add(new PDTField(0, 2, -1,
				"NORVEX SKLAD", StringAlignment.Center, PDTUI.FontAlt, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 4, -1,
				"Клиент терминала сбора", StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 5, -1,
				"данных, версия " + MajorMinor, StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));

			PDTScreen.Add(new PDTField(0, 7, -1,
				PDTProvider.ErrorMessage, StringAlignment.Center, PDTUI.Font, PDTUI.ForeColor, null, null));
			PDTScreen.Add(new PDTField(0, 8, -1,
				"код " + PDTProvider.ErrorCode, StringAlignment.Center, PDTUI.FontAlt, PDTUI.ForeColor, null, null));

			string ErrorCode = PDTProvider.ErrorCode;
			if (ErrorCode.Length == 0) ErrorCode = "-";
			// Codes starting with 'A', and failures before any script ran (Root mode), offer no
			// "return to menu" choice; an empty code is replaced by "-" so indexing [0] cannot
			// throw.
			if (ErrorCode[0] == 'A' || Mode == ExecuteModes.Root)
			{
				PDTScreen.Add(new PDTField(1, 10, -1,
					"<1> - Повтор", StringAlignment.Near, PDTUI.Font, PDTUI.ForeColor, null, null));
				PDTScreen.Add(new PDTField(1, 11, -1,
					"<0> - Выход из программы", StringAlignment.Near, PDTUI.Font, PDTUI.ForeColor, null, null));
			}
			else
			{
				PDTScreen.Add(new PDTField(1, 10, -1,
					"<1> - Повтор", StringAlignment.Near, PDTUI.Font, PDTUI.ForeColor, null, null));
				PDTScreen.Add(new PDTField(1, 11, -1,
					"<3> - Выход в меню", StringAlignment.Near, PDTUI.Font, PDTUI.ForeColor, null, null));
				PDTScreen.Add(new PDTField(1, 12, -1,
					"<0> - Выход из программы", StringAlignment.Near, PDTUI.Font, PDTUI.ForeColor, null, null));
			}
			PDTScreen.Update();

			bool ErrorExit = false;
			bool Waiting = true;
			do
			{
				// Перерисовка экрана
				Form.Invoke(new Action(() =>
				{
					Form.Invalidate();
					// The error screen reuses Scan mode so any single key press or scan wakes the
					// wait below with Input holding that character.
					InputMode = InputMode.Scan;
				}));

				// Ожидание
				InputEvent.WaitOne();

				switch (Input)
				{
					case "0":
						// Выход
						Form.Invoke(new Action(() =>
						{
							Form.Close();
						}));
						ErrorExit = true;
						Waiting = false;
						break;

					case "1":
						// Повтор
						if (Mode == ExecuteModes.Root)
						{
							StartScreen();
							Form.Invoke(new Action(() =>
							{
								Form.Invalidate();
							}));
						}
						else
						{
							Mode = ExecuteModes.Retry;
						}
						Waiting = false;
						break;

					case "3":
						// Выход в меню
						if (ErrorCode[0] != 'A' && Mode != ExecuteModes.Root)
						{
							Mode = ExecuteModes.Stable; 
							Waiting = false;
						}
						break;
				}
				// Cleared on every pass so the keys pressed on the error screen never reach a
				// script variable.
				Input = string.Empty;
			} while (Waiting);

			return ErrorExit;
		}

		/// <summary>
		/// Основной цикл выполнения программы.
		/// </summary>
		private void Execute()
		{
			ExecuteModes Mode = ExecuteModes.Root;

			Clear();
			while (true)
			{
				// The screen size in characters is sent before the first script step, and is
				// retried through the error screen until it succeeds or the user exits.
				if (!PDTProvider.SetVariable("@@PDTCX", XCount.ToString()) ||
					!PDTProvider.SetVariable("@@PDTCY", YCount.ToString()))
				{
					if (Error(ref Mode))
					{
						return;
					}
				}
				else
				{
					break;
				}
			}

			string Command; string Value;
			do
			{
				while (true)
				{
					if (!PDTProvider.Execute(Mode))
					{
						if (Error(ref Mode))
						{
							return;
						}
					}
					else
					{
						break;
					}
				}
				// After the first successful run, later iterations ask the provider for the next
				// step unless the timer or an error sets another mode.
				Mode = ExecuteModes.Next;

				InputMode InputMode = InputMode.None;
				// Each Read returns one directive; settings accumulate in the t* fields until a
				// METHOD or EXECUTEMENU sets the local InputMode, after which the loop blocks for
				// user input before reading the next directive.
				while (PDTProvider.Read(out Command, out Value))
				{
					switch (Command)
					{
						case "COMMAND":
							if (Value == "EXIT")
							{
								// Окончание работы программы
								Form.Invoke(new Action(() =>
								{
									Form.Close();
								}));
								return;
							}
							break;

						case "PRINTMODE":
							switch (Value)
							{
								case "CLSCR":
									// Очистка экрана
									tTimerValue = 0;
									PDTScreen.Clear();
									break;

								case "CLEAR":
									// Очистка экрана от элементов
									Clear();
									break;

								case "INVERSE":
									// Инверсия цвета 
									tInverse = true;
									break;

								case "CENTERED":
									// Выравнивание по центру 
									tAlignment = StringAlignment.Center;
									break;

								case "NORMAL":
									// Очистка модификаторов 
									tInverse = false;
									break;
							}
							break;

						case "FOREGROUND":
							// Цвет текста 
							tForeColor = (Value == "" ? null : GetBrush(Value));
							break;

						case "BACKGROUND":
							// Цвет фона 
							tBackColor = (Value == "" ? null : GetBrush(Value));
							break;

						case "XCOOR":
							// Координата X 
							try
							{
								// A value that isn't a number becomes 0, and negative coordinates
								// are clamped to 0.
								tX = Convert.ToInt32(Value);
							}
							catch
							{
								tX = 0;
							}
							if (tX < 0)
							{
								tX = 0;
							}
							break;

						case "YCOOR":
							// Координата Y 
							try
							{
								tY = Convert.ToInt32(Value);
							}
							catch
							{
								tY = 0;
							}
							if (tY < 0)
							{
								tY = 0;
							}
							break;

						case "TEXT":
							// Текст 
							tText = Value;
							break;

						case "VARIABLE":
							// Переменная 
							Variable = Value;
							break;

						case "DEFAULT":
							// Значение по умолчанию 
							tDefault = Value;
							break;

						case "LENGTH":
							// Длина 
							try
							{
								tLength = Convert.ToInt32(Value);
							}
							catch
							{
								tLength = -1;
							}
							break;

						case "INPUTMODE":
							// Режим ввода 
							tNumeric = (Value == "NUMERIC" ? true : false);
							break;

						case "KEYMODE":
							// Режим нажатия клавиши 
							tNotScan = (Value == "NOTSCAN" ? true : false);
							break;

						case "BEEP":
							// Зуммер 
							try
							{
								// Only codes 0 to 4 play a sound; other numbers and non-numeric
								// values are ignored.
								switch (Convert.ToInt32(Value))
								{
									case 0: Form.Invoke(new Action(() =>
											{
												SystemSounds.Asterisk.Play();
											})); break;
									case 1: Form.Invoke(new Action(() =>
											{
												SystemSounds.Beep.Play();
											})); break;
									case 2: Form.Invoke(new Action(() =>
											{
												SystemSounds.Exclamation.Play();
											})); break;
									case 3: Form.Invoke(new Action(() =>
											{
												SystemSounds.Hand.Play();
											})); break;
									case 4: Form.Invoke(new Action(() =>
											{
												SystemSounds.Question.Play();
											})); break;
								}
							}
							catch
							{
							}
							break;

						case "STARTMENU":
							// Меню 
							StartMenu(Value);
							break;

						case "EXITOPTION":
							// Выход из меню 
							tExitOption = (Value == "1" ? true : false);
							break;

						case "ITEM_ID":
							// Идентификатор пункта 
							MenuIDs.Add(Value);
							break;

						case "ITEM_NAME":
							// Наименование пункта 
							MenuNames.Add(Value);
							break;

						case "EXECUTEMENU":
							// Подготовка пунктов меню 
							ExecuteMenu(Value);
							InputMode = InputMode.Menu;
							break;

						case "TIMER_VALUE":
							// Таймер 
							try
							{
								tTimerValue = Convert.ToInt32(Value);
							}
							catch
							{
								tTimerValue = 0;
							}
							break;

						case "METHOD":
							switch (Value)
							{
								case "PRINT":
									// Вывод текста 
									MakePrint();
									break;

								case "WAITKEY":
									// Ожидание клавиши 
									InputMode = InputMode.Scan;
									break;

								case "WAITSCAN":
									// Сканирование 
									if (!tNotScan)
									{
										// Scanner calls go through the UI thread because this loop
										// runs on the worker thread.
										Form.Invoke(new Action(() =>
										{
											PDTDevice.WaitBarcodeScan();
										}));
									}
									InputMode |= InputMode.Scan;
									break;

								case "INPUT":
									// Ввод текста; the scanner is started too, so a scan is appended to the field
									MakeInput();
									InputMode = InputMode.Edit;
									goto case "WAITSCAN";
							}
							break;

						case "DECODERON":
							// Включение обработки символологии 
							Form.Invoke(new Action(() =>
							{
								PDTDevice.Decoder(Value, true);
							}));
							break;

						case "DECODEROFF":
							// Отключение обработки символологии 
							Form.Invoke(new Action(() =>
							{
								PDTDevice.Decoder(Value, false);
							}));
							break;
					}

					if (InputMode != InputMode.None)
					{
						PDTScreen.Update();

						// The input mode is published on the UI thread only after the screen is
						// queued for repaint and the timer started, so key and scan handlers
						// cannot act on a half-built screen.
						Form.Invoke(new Action(() =>
						{
							// Запуск процесса перерисовки экрана
							Form.Invalidate();

							// Запуск таймера
							TimerTick = false;
							if (tTimerValue > 0)
							{
								Timer.Interval = tTimerValue; Timer.Enabled = true;
							}

							// Ввод текста по умолчанию
							if ((InputMode & InputMode.Edit) == InputMode.Edit && tDefault.Length > 0)
							{
								// The edit buffer starts from the default so Backspace edits it
								// and Enter returns it unchanged.
								Input = tDefault;
							}

							// Режим ввода
							this.InputMode = InputMode;
						}));

						// Ожидание результата таймера, меню и т.д.
						InputEvent.WaitOne();

						// Если сканирование, нужно его отменить
						if ((InputMode & InputMode.Scan) == InputMode.Scan)
						{
							Form.Invoke(new Action(() =>
							{
								PDTDevice.StopBarcodeScan();
							}));
						}

						// Обнуление таймера
						tTimerValue = 0;

						// Обнуление ввода
						InputMode = InputMode.None;
						Form.Invoke(new Action(() =>
						{
							Timer.Enabled = false;
							KeyWaitTimer.Enabled = false;
						}));

						// Обработка результата таймера, сканирования и или редактирования
						if (TimerTick)
						{
							TimerTick = false; Mode = ExecuteModes.Timer;
							// Сброс ввода и переменной, если был, должен игнорироваться
							Input = string.Empty; Variable = string.Empty;
							break;
						}
						else if (Variable.Length > 0)
						{
							// An empty answer is sent as a single NUL character so the server can
							// tell "nothing entered" apart from an unset variable.
							if (Input.Length == 0)
							{
								Input = "\0"; // Будет устанавливаться EOF
							}
							// When storing fails, Error may switch Mode to Retry or Stable; the
							// break then leaves the read loop so Execute runs again with that
							// mode.
							if (!PDTProvider.SetVariable(Variable, Input))
							{
								// Сброс ввода и переменной, если была ошибка
								Input = string.Empty; Variable = string.Empty;
								if (Error(ref Mode))
								{
									return;
								}
								break;
							}
						}

						// Сброс ввода и переменной после обработки
						Input = string.Empty; Variable = string.Empty;
					}
				}
			} while (true);
		}
	}
}
