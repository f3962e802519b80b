using Artefact.Animation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace DravoVo.Utils
{
    public static partial class ControlExtensions
    {
        /// <summary>
        /// Item이 있는경우에만 복원
        /// </summary>
        public static void CheckScrollToCenterOfViewItem(this ItemsControl control, object item)
        {
            //stack pnael virtual  milling 을 비활성화 해야함
            int index = control.Items.IndexOf(item);

            ContentPresenter c;
            if (index >= 0)
            {
                ForceItemGeneration(control, index);
                // Containers exist only for generated items, so under virtualization an off-screen
                // item yields null and is silently skipped.
                c = control.ItemContainerGenerator.ContainerFromIndex(index) as ContentPresenter;
                if (c != null)
                {
                    c.BringIntoView(); //this gets the item coordinates and scrolls so it's visible    
                }
            }
        }

        public static void ScrollToCenterOfViewItem(this ItemsControl control, object item)
        {
            //stack pnael virtual  milling 을 비활성화 해야함
            int index = control.Items.IndexOf(item);
            // No index check here: if item is absent, index is -1 and ContainerFromIndex returns
            // null, so nothing scrolls.
            ForceItemGeneration(control, index);
            var c = control.ItemContainerGenerator.ContainerFromIndex(index) as ContentPresenter;
            if (c != null)
            {
                c.BringIntoView(); //this gets the item coordinates and scrolls so it's visible    
            }
        }

        /// <summary>
        /// 기존 배열 삭제 후 추가시킴
        /// </summary>
        public static T UpdateItem<T>(this ICollection<T> srcList, T item)
        {
            return UpdateItem(srcList, item, (existsItem, newItem)=>Object.Equals(existsItem,newItem));
        }

        /// <summary>
        /// 기존 배열 삭제 후 추가시킴
        /// </summary>
        public static T UpdateItem<T>(this ICollection<T> srcList, T newItem, Func<T,T,bool> findFunction)
        {
            if (srcList != null)
            {
                // Only the first match is removed; further duplicates stay, and the new item is
                // always appended at the end rather than put in the old position.
                var currentItem = srcList.FirstOrDefault(it => findFunction(it, newItem));
                // Remove is attempted only when an element actually matches, so a default-valued
                // element is never taken for a match.
                if (srcList.Any(it => findFunction(it, newItem)))
                {
                    ((ICollection<T>)srcList).Remove((T)currentItem);
                }
                ((ICollection<T>)srcList).Add(newItem);
            }
            return newItem;
        }

        public static T UpdateItem<T>(this ICollection<T> srcList, T newItem,  ref T currentItem)
        {
            return UpdateItem(srcList, newItem, (existsItem, item)=>Object.Equals(existsItem, item), ref currentItem);
        }

        /// <summary>
        /// 기존 배열 삭제 후 추가시킴
        /// </summary>
        public static T UpdateItem<T>(this ICollection<T> srcList, T newItem, Func<T, T, bool> findFunction, ref T currentItem)
        {
            if(srcList != null)
            {
                // currentItem is overwritten with the match, or default(T) when nothing matches,
                // so the caller sees which entry was replaced.
                currentItem = srcList.FirstOrDefault(it => findFunction(it, newItem));
                if (srcList.Any(it => findFunction(it, newItem)))
                {
                    ((ICollection<T>)srcList).Remove(currentItem);
                }
                ((ICollection<T>)srcList).Add(newItem);
            }
            return newItem;
        }

        public static void SetOwnerActionAfterClosed(this Window window, Action setAction)
        {
            if (window?.Owner != null)
            {
                // EnsureHandle creates the owner's Win32 handle if it does not exist yet, so
                // EnableWindow always gets a real handle even before the owner is shown.
                var ParentHandle = new WindowInteropHelper(window.Owner).EnsureHandle();
                SystemUtils.EnableWindow(ParentHandle, false);
                window.Closed += (sx, ex) =>
                {
                    // The owner is re-enabled on Closed, which pairs with the disable above;
                    // without this handler the owner window would stay unusable after the dialog
                    // closes.
                    SystemUtils.EnableWindow(ParentHandle, true);
                };
            }

            // This runs even without an owner, but window is dereferenced here, so a null window
            // throws although the check above tolerates it.
            window.Unloaded += (sx, ex) =>
            {
                setAction?.Invoke();
            };
        }
    }
}
