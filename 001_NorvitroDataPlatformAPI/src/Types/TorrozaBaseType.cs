namespace Norvitro.DataPlatform.API.Types
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;

    using Norvitro.DataPlatform.API.Interfaces;

    using ServiceStack.DataAnnotations;

    /// <summary>
    ///     The API Base Type
    /// </summary>
    public class TorrozaBaseType : INotifyPropertyChanged, IChangeTrackingExt, IChangeTracking
    {
        private HashSet<string> editedFields = new HashSet<string>();

        public TorrozaBaseType()
        {
        }

        /// <summary>
        ///     Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Change Tracking

        /// <summary>
        ///     Gets a value that indicates whether the object's data has been changed.
        /// </summary>
        /// <returns>
        ///     true if the object's content has been changed; otherwise, false.
        /// </returns>
        [Ignore]
        public bool IsChanged
        {
            // Every member here tolerates a null set. OnPropertyChanged creates it again when
            // needed.
            get
            {
                return this.editedFields != null && this.editedFields.Count > 0;
            }
        }

        /// <summary>
        ///     Gets all the properties that have been changed.
        /// </summary>
        /// <returns>
        ///     Enumerable of all the changed property names.
        /// </returns>
        [Ignore]
        public IEnumerable<string> ChangedProperties
        {
            // This is the live set, not a copy, so it reflects later edits and is emptied by
            // AcceptChanges.
            get
            {
                var changedFields = this.editedFields;
                return changedFields ?? Enumerable.Empty<string>();
            }
        }

        /// <summary>
        ///     Returns the count of all the properties that have changed
        /// </summary>
        [Ignore]
        public int ChangedPropertiesCount
        {
            get
            {
                return this.editedFields == null ? 0 : this.editedFields.Count;
            }
        }

        /// <summary>
        ///     Resets the object's state to unchanged by accepting the modifications.
        /// </summary>
        public void AcceptChanges()
        {
            // Only clears the tracked names. Values stay as they are and no event is raised.
            if (this.editedFields != null)
            {
                this.editedFields.Clear();
            }
        }

        /// <summary>
        ///     Checks if property has changed
        /// </summary>
        /// <param name="property">
        ///     The property.
        /// </param>
        /// <returns>
        /// The <see cref="bool" />.
        /// </returns>
        public bool IsPropertyChanged(string property)
        {
            // Names are compared case-sensitively.
            return this.editedFields != null && this.editedFields.Contains(property);
        }

        /// <summary>The set property.</summary>
        /// <param name="internalValue">The internal value.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="comparer">The comparer.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <typeparam name="T">T datatype</typeparam>
        protected void SetProperty<T>(
            ref T internalValue,
            T newValue,
            IEqualityComparer<T> comparer = null,
            [CallerMemberName] string propertyName = null)
        {
            // An equal value neither assigns, raises PropertyChanged, nor marks the property as
            // edited. CallerMemberName supplies the property name.
            if ((comparer ?? EqualityComparer<T>.Default).Equals(internalValue, newValue))
            {
                return;
            }

            internalValue = newValue;
            this.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// The on property changed.
        /// </summary>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // A null or empty name still raises PropertyChanged but marks nothing as edited.
            if (!string.IsNullOrEmpty(propertyName))
            {
                if (this.editedFields == null)
                {
                    this.editedFields = new HashSet<string>();
                }

                this.editedFields.Add(propertyName);
            }

            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Copies only the edited-property names, as a separate set so the two objects do not share
        /// it. If this set is null, the target's set is left as it is.
        /// </summary>
        protected void DeepClone(TorrozaBaseType target)
        {
            if (this.editedFields != null) target.editedFields = new HashSet<string>(this.editedFields);
        }
    }
}
