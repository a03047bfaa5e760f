/*
 * Builds several parts of the patent window: a chromeless caption bar with its own minimize,
 * maximize and close buttons, a selection bar whose buttons are rebuilt only when the selection
 * moves between none, one and many, a detail drawer that either docks in its own grid column or
 * floats over the ledger, a colour-coded application number badge template, and CSV export of the
 * rows in the current view. The selection methods share _selectionMode, _selectionButtons and
 * _selectionSecondary to track what the bar holds. The drawer methods share _drawerPinned,
 * _drawerWidth, _detailHost and the columns that ConfigureDrawer creates, so ConfigureDrawer must
 * run before ResizeDrawer or AnimateDrawer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Win32;

namespace PatentRuntime;

public static partial class ProgramCore
{
	public sealed partial class PatentWindow : Window
	{
		/// <summary>
		/// Removing the window style and applying WindowChrome drops the system frame but keeps
		/// 6-pixel resize borders; the 46-pixel caption height matches the DockPanel's height, so
		/// the drag area lines up with the drawn bar.
		/// </summary>
		private FrameworkElement BuildWorkbenchCaption()
		{
			base.WindowStyle = WindowStyle.None;
			WindowChrome chrome = new WindowChrome
			{
				CaptionHeight = 46.0,
				ResizeBorderThickness = new Thickness(6.0),
				GlassFrameThickness = new Thickness(0.0),
				CornerRadius = new CornerRadius(12.0),
				UseAeroCaptionButtons = false
			};
			WindowChrome.SetWindowChrome(this, chrome);
			// The handler captures the same chrome instance that was applied to the window, so
			// setting 0 when maximized and 12 otherwise changes the live corners.
			StateChanged += delegate
			{
				chrome.CornerRadius = new CornerRadius((base.WindowState == WindowState.Maximized) ? 0 : 12);
			};
			DockPanel caption = new DockPanel
			{
				Height = 46.0,
				LastChildFill = true
			};
			caption.SetResourceReference(Panel.BackgroundProperty, "Input");
			StackPanel controls = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			DockPanel.SetDock(controls, Dock.Right);
			caption.Children.Add(controls);
			// names and paths are parallel arrays, and the index also selects the command: 0
			// minimizes, 1 maximizes or restores depending on the current state, and any other
			// index closes.
			string[] names = new string[3] { "最小化", "最大化 / 还原", "关闭" };
			string[] paths = new string[3] { "M2,10 L14,10", "M2,2 L14,2 14,14 2,14 Z", "M3,3 L13,13 M13,3 L3,13" };
			for (int n = 0; n < names.Length; n++)
			{
				// The for-loop variable is shared across iterations, so without this copy every
				// handler would see n equal to 3 after the loop ends and would close the window.
				int command = n;
				Button button = WorkbenchButton("", "icon", delegate
				{
					switch (command)
					{
					case 0:
						SystemCommands.MinimizeWindow(this);
						break;
					case 1:
						if (base.WindowState == WindowState.Maximized)
						{
							SystemCommands.RestoreWindow(this);
						}
						else
						{
							SystemCommands.MaximizeWindow(this);
						}
						break;
					default:
						SystemCommands.CloseWindow(this);
						break;
					}
				});
				button.Width = 44.0;
				button.Height = 46.0;
				button.Margin = new Thickness(0.0);
				button.Padding = new Thickness(0.0);
				button.ToolTip = names[n];
				Path glyph = new Path
				{
					Data = Geometry.Parse(paths[n]),
					Width = 12.0,
					Height = 12.0,
					Stretch = Stretch.Uniform,
					StrokeThickness = 1.2
				};
				// Binding the stroke to the button's Foreground makes the glyph follow whatever
				// colour the button currently uses.
				glyph.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
				{
					Source = button
				});
				button.Content = glyph;
				// Without this, clicks inside the 46-pixel caption area would be taken by the
				// chrome as a window drag and would never reach the button.
				WindowChrome.SetIsHitTestVisibleInChrome(button, true);
				controls.Children.Add(button);
			}
			base.Icon = LoadWorkbenchIcon();
			StackPanel left = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Width = 176.0
			};
			Image logo = new Image
			{
				Width = 23.0,
				Height = 23.0,
				Margin = new Thickness(16.0, 0.0, 9.0, 0.0)
			};
			// The logo shows the window's Icon through a binding, so it follows the value set just
			// above and any later change to it.
			logo.SetBinding(Image.SourceProperty, new Binding("Icon")
			{
				Source = this
			});
			left.Children.Add(logo);
			TextBlock title = Txt("专利年费监控ᴸᵘᵐᵉ", 13.0, true, "Fg");
			title.VerticalAlignment = VerticalAlignment.Center;
			left.Children.Add(title);
			// With LastChildFill, the right-docked buttons and the left-docked title are added
			// first, so the element from BuildCaptionMetrics, added last, fills the space between
			// them.
			DockPanel.SetDock(left, Dock.Left);
			caption.Children.Add(left);
			caption.Children.Add(BuildCaptionMetrics());
			return caption;
		}

		private void ExportFilteredLedger()
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
			{
				Filter = "CSV 文件|*.csv",
				FileName = "筛选专利台账.csv"
			};
			// A cancelled dialog returns false or null, and GetValueOrDefault treats both as "do
			// not export".
			bool? result = dialog.ShowDialog(this);
			if (result.GetValueOrDefault())
			{
				// Only the rows that _rowView yields are exported, so any filtering applied in the
				// view carries into the file.
				ExportManagementCsv(dialog.FileName, _rowView.Cast<PatentRow>().ToArray());
			}
		}

		private void RenderSelectionBar()
		{
			int count = _table.SelectedItems.Count;
			// The bar is hidden when nothing is selected, and also when exactly one row is
			// selected while the detail drawer is visible.
			_batchBar.Visibility = (count == 0 || (count == 1 && _detailHost != null && _detailHost.Visibility == Visibility.Visible)) ? Visibility.Collapsed : Visibility.Visible;
			_selectionCount.Text = "已选择 " + count + " 件";
			// mode reduces count to 0, 1 or 2 (two or more). For example, going from 3 to 5
			// selected rows keeps mode 2, so only the count text changes and the buttons are not
			// rebuilt.
			int mode;
			switch (count)
			{
			default:
				mode = 2;
				break;
			case 1:
				mode = 1;
				break;
			case 0:
				mode = 0;
				break;
			}
			if (_selectionMode == mode)
			{
				return;
			}
			_selectionMode = mode;
			// Buttons from the previous mode are taken out of _buttons before the lists are
			// cleared, so _buttons keeps no reference to controls that are no longer shown.
			foreach (Button button in _selectionButtons)
			{
				_buttons.Remove(button);
			}
			_selectionButtons.Clear();
			_selectionSecondary.Clear();
			_batchBar.Children.Clear();
			// With no selection the bar stays empty and _selectionMode is already 0, so the next
			// nonzero count rebuilds it.
			if (count == 0)
			{
				return;
			}
			// _selectionCount is reused across rebuilds and has to be added again, because
			// Children.Clear removed it.
			_selectionCount.Margin = new Thickness(0.0, 0.0, 12.0, 6.0);
			_selectionCount.VerticalAlignment = VerticalAlignment.Center;
			_selectionCount.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
			_batchBar.Children.Add(_selectionCount);
			AddSelectionButton((count == 1) ? "核查官网" : "批量核查", async delegate
			{
				await QuerySelectedAsync(false);
			});
			if (count == 1)
			{
				AddSelectionButton("登记缴费", delegate
				{
					AddManualPayment();
				});
				AddSelectionButton("关联票据", delegate
				{
					AddReceipt();
				});
			}
			else
			{
				AddSelectionButton("批量续费决定", delegate
				{
					BatchDecision();
				});
				AddSelectionButton("批量归档", delegate
				{
					BatchArchive();
				}, secondary: true);
				AddSelectionButton("导出选中", delegate
				{
					ExportSelection();
				}, secondary: true);
			}
			// The menu callback reads SelectedItems.Count again when it runs instead of relying on
			// count captured here.
			Button more = MenuButton("更多", delegate(ContextMenu menu)
			{
				if (_table.SelectedItems.Count == 1)
				{
					AddMenu(menu, "续费决定", AddDecision);
					AddMenu(menu, "查看详情", delegate
					{
						ShowDetail(true);
					});
					AddMenu(menu, "编辑资料", EditPatent);
					AddMenu(menu, "归档 / 恢复监控", ToggleArchive);
				}
				else
				{
					AddMenu(menu, "批量归档", BatchArchive);
					AddMenu(menu, "批量续费决定", BatchDecision);
				}
				AddMenu(menu, "导出选中", ExportSelection);
				AddMenu(menu, "复制申请号", delegate
				{
					Clipboard.SetText(string.Join(Environment.NewLine, SelectedNumbers()));
				});
				AddMenu(menu, "打开官网", delegate
				{
					ProcessStartInfo startInfo = new ProcessStartInfo("https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index")
					{
						UseShellExecute = true
					};
					Process.Start(startInfo);
				});
				menu.Items.Add(new Separator());
				AddMenu(menu, "核查选中", async delegate
				{
					await QuerySelectedAsync(false);
				});
				AddMenu(menu, "删除选中", delegate
				{
					if (_table.SelectedItems.Count > 1)
					{
						DeleteSelectedPatents();
					}
					else
					{
						DeletePatent();
					}
				});
			});
			// more bypasses AddSelectionButton. It is still removed from _buttons on the next
			// rebuild, but because it is never in _selectionSecondary, the width check never hides
			// it.
			_selectionButtons.Add(more);
			_batchBar.Children.Add(more);
			AddSelectionButton("清除选择", delegate
			{
				ClearLedgerSelection();
			});
			// This applies the width rule immediately so that newly created secondary buttons
			// match the current window width.
			UpdateSelectionOverflow();
		}

		private void ClearLedgerSelection()
		{
			_search.Focus();
			// The previous _updatingRows value is saved and restored in finally, so an outer true
			// flag survives and an exception from the unselect calls cannot leave the flag stuck.
			bool updating = _updatingRows;
			_updatingRows = true;
			try
			{
				((MultiSelector)_table).UnselectAll();
				_table.UnselectAllCells();
				_table.SelectedItem = null;
				_table.CurrentCell = default(DataGridCellInfo);
				// Position -1 puts the view's current item before the first row, so no row stays
				// current after the grid-side clears.
				_rowView.MoveCurrentToPosition(-1);
			}
			finally
			{
				_updatingRows = updating;
			}
			_detailSignature = "";
			// A pinned drawer stays open after the selection is cleared, while an unpinned drawer
			// is hidden.
			if (!_drawerPinned)
			{
				ShowDetail(false);
			}
			RenderDetail();
		}

		private void AddSelectionButton(string title, RoutedEventHandler click, bool secondary = false)
		{
			Button button = MakeButton(title, false, click);
			button.Padding = new Thickness(10.0, 6.0, 10.0, 6.0);
			_selectionButtons.Add(button);
			if (secondary)
			{
				_selectionSecondary.Add(button);
			}
			_batchBar.Children.Add(button);
		}

		/// <summary>
		/// Below a window width of 1130, secondary buttons are collapsed. For multiple selections,
		/// batch archive and export are still reachable from the more menu.
		/// </summary>
		private void UpdateSelectionOverflow()
		{
			foreach (Button button in _selectionSecondary)
			{
				button.Visibility = ((base.ActualWidth < 1130.0) ? Visibility.Collapsed : Visibility.Visible);
			}
		}

		/// <summary>
		/// body is expected to have a single column already: the splitter goes into column 1, the
		/// detail column becomes column 2, and ResizeDrawer spans the host over all three columns
		/// when floating.
		/// </summary>
		private void ConfigureDrawer(Grid body)
		{
			_ledgerBody = body;
			_splitterColumn = new ColumnDefinition
			{
				Width = new GridLength(0.0)
			};
			body.ColumnDefinitions.Add(_splitterColumn);
			_detailColumn = new ColumnDefinition
			{
				Width = new GridLength(0.0)
			};
			body.ColumnDefinitions.Add(_detailColumn);
			_drawerSplitter = new GridSplitter
			{
				Width = 5.0,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				ResizeDirection = GridResizeDirection.Columns,
				ResizeBehavior = GridResizeBehavior.PreviousAndNext,
				Visibility = Visibility.Collapsed
			};
			_drawerSplitter.SetResourceReference(Control.BackgroundProperty, "Line");
			Grid.SetColumn(_drawerSplitter, 1);
			body.Children.Add(_drawerSplitter);
			// After a drag, the detail column's actual width becomes the preferred _drawerWidth
			// for later ResizeDrawer calls and is persisted.
			_drawerSplitter.DragCompleted += delegate
			{
				_drawerWidth = _detailColumn.ActualWidth;
				ScheduleLayoutSave();
			};
			_detailHost = Card(new Thickness(0.0), 14.0);
			_detailHost.Child = _detail;
			_detailHost.Visibility = Visibility.Collapsed;
			// A Z-index of 10 keeps the host above the ledger when it floats over column 0.
			Panel.SetZIndex(_detailHost, 10);
			body.Children.Add(_detailHost);
		}

		private void ResizeDrawer()
		{
			if (_detailHost == null)
			{
				return;
			}
			bool open = _detailHost.Visibility == Visibility.Visible;
			// Before layout has run (ActualWidth below 1), the window width minus 85, with a floor
			// of 720, stands in for the ledger body width.
			double available = ((_ledgerBody == null || _ledgerBody.ActualWidth < 1.0) ? Math.Max(720.0, base.Width - 85.0) : _ledgerBody.ActualWidth);
			bool docked = _drawerPinned && available >= 1100.0;
			// The width is clamped to 360–560 and to no more than 55% of available. For example,
			// available 1200 with _drawerWidth 700 gives min(700, 560, 660) = 560; available 600
			// with _drawerWidth 500 gives 330, which is raised to 360.
			double width = Math.Max(360.0, Math.Min(_drawerWidth, Math.Min(560.0, available * 0.55)));
			_detailColumn.MinWidth = (open && docked) ? 360.0 : 0.0;
			_detailColumn.MaxWidth = (open && docked) ? 560.0 : double.PositiveInfinity;
			_detailColumn.Width = new GridLength((open && docked) ? width : 0.0);
			_splitterColumn.Width = new GridLength(((!open || !docked) ? 0 : 5));
			_drawerSplitter.Visibility = ((open && docked) ? Visibility.Visible : Visibility.Collapsed);
			// When docked, the host fills column 2 and the column sets its width. When floating,
			// both extra columns are 0 wide and the host spans all three columns, right-aligned
			// with an explicit width.
			Grid.SetColumn(_detailHost, docked ? 2 : 0);
			Grid.SetColumnSpan(_detailHost, docked ? 1 : 3);
			_detailHost.HorizontalAlignment = (docked ? HorizontalAlignment.Stretch : HorizontalAlignment.Right);
			_detailHost.Width = (docked ? double.NaN : width);
			_detailHost.Margin = new Thickness(docked ? 5 : 0, 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Flips the pin, re-lays out the drawer, clears _detailSignature before RenderDetail as
		/// ClearLedgerSelection also does, and schedules a layout save.
		/// </summary>
		private void ToggleDrawerPin()
		{
			_drawerPinned = !_drawerPinned;
			ResizeDrawer();
			_detailSignature = "";
			RenderDetail();
			ScheduleLayoutSave();
		}

		private void AnimateDrawer()
		{
			// Only a floating drawer slides in, and only when client-area animation is enabled: it
			// moves from 24 px right to 0 over 180 ms. FillBehavior.Stop then releases the
			// property, so X falls back to its base value of 0.
			if (SystemParameters.ClientAreaAnimation && !_drawerPinned)
			{
				TranslateTransform transform = new TranslateTransform();
				_detailHost.RenderTransform = transform;
				DoubleAnimation animation = new DoubleAnimation(24.0, 0.0, TimeSpan.FromMilliseconds(180.0));
				animation.FillBehavior = FillBehavior.Stop;
				transform.BeginAnimation(TranslateTransform.XProperty, animation);
			}
		}

		/// <summary>
		/// Returns a factory rather than an element, so each templated row gets its own Border and
		/// TextBlock. inline selects smaller padding and font and left alignment.
		/// </summary>
		private FrameworkElementFactory ApplicationNumberBadge(bool inline)
		{
			FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5.0));
			border.SetValue(Border.PaddingProperty, new Thickness(6.0, inline ? 1 : 3, 6.0, inline ? 1 : 3));
			border.SetValue(FrameworkElement.HorizontalAlignmentProperty, inline ? HorizontalAlignment.Left : HorizontalAlignment.Center);
			border.SetBinding(FrameworkElement.ToolTipProperty, new Binding("NumberBadgeTip"));
			FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetBinding(TextBlock.TextProperty, new Binding("ApplicationNumber"));
			text.SetValue(TextBlock.FontSizeProperty, inline ? 11.0 : 12.0);
			text.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
			text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
			// DynamicResourceExtension values in the setters let theme resource changes reach
			// badges after the template is built.
			Style borderStyle = new Style(typeof(Border));
			borderStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Input")));
			Style textStyle = new Style(typeof(TextBlock));
			textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")));
			// types and resourceKeys are parallel arrays. A NumberBadgeType equal to types[i]
			// switches to the key plus "Bg" and "Fg"; for example, the second entry uses
			// PatentUtilityBg and PatentUtilityFg. Any other value keeps the Input and Muted
			// defaults.
			string[] types = new string[3] { "发明", "实用新型", "外观设计" };
			string[] resourceKeys = new string[3] { "PatentInvention", "PatentUtility", "PatentDesign" };
			for (int i = 0; i < types.Length; i++)
			{
				DataTrigger borderTrigger = new DataTrigger
				{
					Binding = new Binding("NumberBadgeType"),
					Value = types[i]
				};
				borderTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(resourceKeys[i] + "Bg")));
				borderStyle.Triggers.Add(borderTrigger);
				DataTrigger textTrigger = new DataTrigger
				{
					Binding = new Binding("NumberBadgeType"),
					Value = types[i]
				};
				textTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(resourceKeys[i] + "Fg")));
				textStyle.Triggers.Add(textTrigger);
			}
			border.SetValue(FrameworkElement.StyleProperty, borderStyle);
			text.SetValue(FrameworkElement.StyleProperty, textStyle);
			border.AppendChild(text);
			return border;
		}
	}
}
