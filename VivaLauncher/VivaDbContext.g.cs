#pragma warning disable 1591

namespace VivaLauncher {
    using Data.DbModels;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using System;
    
    
    public class VivaDbContext : DbContext {
        
        public Microsoft.EntityFrameworkCore.DbSet<ClothingCardModel> InstalledClothingCards {
            get;
            set;
        }
        
        public Microsoft.EntityFrameworkCore.DbSet<CharacterSkinCardModel> InstalledCharacterSkinCards {
            get;
            set;
        }
        
        public Microsoft.EntityFrameworkCore.DbSet<CharacterCardModel> InstalledCharacterCards {
            get;
            set;
        }
        
        public Microsoft.EntityFrameworkCore.DbSet<GameVersionModel> AvailableGameVersions {
            get;
            set;
        }
        
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            optionsBuilder.UseSqlite(("Data Source=" 
                            + (System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) 
                            + "\\VivaLauncher\\LauncherData.db;Cache=Shared")), null);
        }
        
        protected override void OnModelCreating(ModelBuilder modelBuilder) {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<GameVersionModel>(entity => {
                entity.HasKey(e => e.VersionName);
            });
            modelBuilder.Entity<ClothingCardModel>(entity => {
                entity.HasKey(e => e.Id);
            });
            modelBuilder.Entity<CharacterSkinCardModel>(entity => {
                entity.HasKey(e => e.ID);
            });
            modelBuilder.Entity<CharacterSkinCardModel>(entity => {
                entity.HasKey(e => e.ID);
            });
        }
    }
}
