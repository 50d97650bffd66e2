package: com.google.android.gms
versionName: 1.0
