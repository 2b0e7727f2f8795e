/*
 * Base context for a tenant database. Derived contexts add their own tables, while this class maps
 * the shared log and blob entities and applies conventions by interface: IModel entities get a
 * 32-character non-Unicode Id key, IAuditable ones get bounded CreatedBy and UpdatedBy columns,
 * and IVersioned ones get a Revision concurrency token. Every save stamps audit fields from the
 * session user before writing.
 */
using MelviZa.API.Database.Tenants.Models;
using MelviZa.Models;
using MelviZa.Storage.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace MelviZa.API.Database.Tenants
{
    // Database base di un tenant, eredita da questa classe e aggiungi le tabella per implementare
    // il database specifico per l'applicazione
    public abstract class TenantDb : DbContext
    {
        private Session _session;

        public DbSet<Blob> Blobs => Set<Blob>();
        public DbSet<BlobSnapshot> Snapshots => Set<BlobSnapshot>();

        protected TenantDb(Session session, DbContextOptions options)
            : base(options)
        {
            _session = session;
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Scans the assembly of the concrete derived context, so its own
            // IEntityTypeConfiguration classes are applied without listing them.
            modelBuilder.ApplyConfigurationsFromAssembly(this.GetType().Assembly);

            // Configurazioni generiche (per classi base)
            modelBuilder.ApplyConfiguration(new LogEntryConfiguration());

            // Configurazione dello storage
            modelBuilder.ApplyConfiguration(new BlobConfiguration());
            modelBuilder.ApplyConfiguration(new BlobSnapshotConfiguration());
            modelBuilder.ApplyConfiguration(new BlobAttributeConfiguration());

            // Runs after every configuration, so these conventions override per-entity settings on
            // the same properties. GetProperty throws when a matching entity lacks the named
            // property.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // Impostiamo lo stile di numerazione per le classi che implementano IModel
                if (entityType.ClrType.IsAssignableTo(typeof(IModel)))
                {
                    var p = entityType.GetProperty("Id");
                    p.SetMaxLength(32);
                    p.SetIsUnicode(false);
                    entityType.SetPrimaryKey(p);
                }
                // .. .quelle di Auditable
                if (entityType.ClrType.IsAssignableTo(typeof(IAuditable)))
                {
                    var p = entityType.GetProperty("CreatedBy");
                    p.SetMaxLength(64);
                    p.SetIsUnicode(false);
                    p = entityType.GetProperty("UpdatedBy");
                    p.SetMaxLength(64);
                    p.SetIsUnicode(false);
                }
                // .. .quelle con versioning ottimistico
                if (entityType.ClrType.IsAssignableTo(typeof(IVersioned)))
                {
                    var p = entityType.GetProperty("Revision");
                    // EF Core puts the original Revision in the WHERE clause of updates and
                    // deletes, and throws DbUpdateConcurrencyException when no row matches.
                    p.IsConcurrencyToken = true;
                }
            }

        }

        // Prepara l'aggiornamento dei metadati "auditor"
        private void UpdateAuditable(EntityEntry entry)
        {
            if (entry.Entity is not IAuditable e) return;

            // Only Added and Modified entries are stamped; deleted and unchanged ones pass
            // through. An entity added with no session user gets N/D as both CreatedBy and
            // UpdatedBy, and both timestamps in local time.
            switch (entry.State)
            {
                case EntityState.Modified:
                    e.Updated = DateTime.Now;
                    e.UpdatedBy = _session.UserId ?? "N/D";
                    break;
                case EntityState.Added:
                    e.Created = DateTime.Now;
                    e.CreatedBy = _session.UserId ?? "N/D";
                    e.Updated = DateTime.Now;
                    e.UpdatedBy = _session.UserId ?? "N/D";
                    break;
            }
        }
        // Applica l'update dele metadaata da salvare insieme a quello che ha chiesto il database corrente
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // Entries() runs change detection first, so edited entities show up as Modified and
            // get stamped. The parameterless SaveChanges overload also ends up here.
            foreach (var entry in ChangeTracker.Entries())
            {
                UpdateAuditable(entry);
            }
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            foreach (var entry in ChangeTracker.Entries())
            {
                UpdateAuditable(entry);
            }
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

    }
}
